/*
 * Checks, under xUnit, how a channel description picks H.264, the alternative stream and a
 * rotation angle, how a security object tree is flattened, when user groups are equal, how the
 * binding converters map values, and how the interface registry creates and refuses types. The
 * H.264 test writes the library-wide LibState.EnableH264 flag, so its class joins the LibState
 * collection and sets the flag back in a finally block. The registry test writes to the shared
 * PlatformDependentCreator.Instance.
 */
using System.Globalization;
using System.Windows;
using CydaTra.ConfigObjects;
using CydaTra.Utils;
using Xunit;

namespace CydaTra.Tests;

/// <summary>
/// Classes tagged with this collection run one at a time, and DisableParallelization also keeps the
/// collection from running alongside any other collection, so tests running at the same time never
/// see a change to library-wide state.
/// </summary>
[CollectionDefinition("LibState", DisableParallelization = true)]
public class LibStateCollection
{
}

/// <summary>Turns the library-wide H.264 switch, so it runs alone.</summary>
[Collection("LibState")]
public class ConfigHelperTests
{
    [Fact]
    public void ChannelAsksForH264AndRotationOnlyWhereH264Is()
    {
        var mjpeg = new ChannelDescription { MainStreamFormat = VideoStreamFormats.MJPEG, MainStreamRotationMode = RotationModes.By90ClockwiseDegree };
        var main = new ChannelDescription { MainStreamFormat = VideoStreamFormats.H264, MainStreamRotationMode = RotationModes.By90ClockwiseDegree,
                                            AltStreamRotationMode = RotationModes.By180Degree };
        var alt = new ChannelDescription { AlternativeStreamFormat = VideoStreamFormats.H264, AltStreamRotationMode = RotationModes.By90AntiClockwiseDegree };
        // Worked cases: MJPEG alone asks for neither H.264 nor the alternative stream and gives 0
        // despite its 90-degree main mode; H.264 on main gives the main mode, 90, ignoring the
        // alternative's 180; H.264 only on the alternative asks for that stream and turns its
        // anticlockwise 90 into 270.
        Assert.Equal((false, false, 0), (mjpeg.RequestH264(), mjpeg.RequestAlternativeStream(), mjpeg.GetRotationDegree()));
        Assert.Equal((true, false, 90), (main.RequestH264(), main.RequestAlternativeStream(), main.GetRotationDegree()));
        Assert.Equal((true, true, 270), (alt.RequestH264(), alt.RequestAlternativeStream(), alt.GetRotationDegree()));
        alt.AltStreamRotationMode = RotationModes.By180Degree;
        Assert.Equal(180, alt.GetRotationDegree());

        main.DisableH264 = true;
        Assert.Equal((false, 0), (main.RequestH264(), main.GetRotationDegree()));
        // The library-wide switch overrides a description that still allows H.264; the finally
        // block puts it back to true, the value the earlier asserts relied on, even when the
        // assert fails.
        LibState.EnableH264 = false;
        try
        {
            Assert.False(alt.RequestH264());
        }
        finally
        {
            LibState.EnableH264 = true;
        }
    }
}

public class HelperTests
{
    [Fact]
    public void SecurityTreeGivesEveryNestedChannelAndObject()
    {
        var leaf = new XmlSecObjectInfo { Name = "leaf", ChildChannels = { Guid.NewGuid() } };
        var middle = new XmlSecObjectInfo { Name = "middle", ChildChannels = { Guid.NewGuid() }, ChildSecObjects = { leaf } };
        var empty = new XmlSecObjectInfo { Name = "empty" };
        var root = new XmlSecObjectInfo { ChildChannels = { Guid.NewGuid() }, ChildSecObjects = { middle, empty } };

        // Root's own channel plus those of middle and leaf are expected, so the walk goes through
        // every level; both sides are sorted because only the set is checked, not the order of the
        // walk.
        Assert.Equal(root.ChildChannels.Concat(middle.ChildChannels).Concat(leaf.ChildChannels).OrderBy(g => g), root.GetChildChannels().OrderBy(g => g));
        // Every descendant counts, the nested leaf and the channel-less empty object included, but
        // not the root it is called on.
        Assert.Equal(new[] { "empty", "leaf", "middle" }, root.GetChildSecObjects().Select(o => o.Name).OrderBy(n => n));
        Assert.Equal(leaf.ChildChannels, middle.GetChildSecObjects().Single().ChildChannels);
    }

    [Fact]
    public void UserGroupsEqualByNameAndRights()
    {
        var a = new UserGroup { Name = "Guards", CanPTZ = true };
        var b = new UserGroup { Name = "Guards", CanPTZ = true };
        // Equality looks at Name and the rights: a CanPTZ of null differs from true, another name
        // differs even with the same rights, and an object of another type, even a string equal to
        // the name, gives false.
        Assert.True(a.Equals(b));
        b.CanPTZ = null;
        Assert.False(a.Equals(b));
        Assert.False(a.Equals(new UserGroup { Name = "Other", CanPTZ = true }));
        Assert.False(a.Equals("Guards"));

        a.SetAllRights();
        b.SetAllRights();
        Assert.True(a.Equals(b));
        Assert.True(a.CanConfigure && a.CanShutdown && a.CanManageRec && a.CanAccessExpertMode && a.CanChangeChannelMode);
        Assert.True(a.CanReceiveSound == true && a.CanTransmitSound == true && a.CanAccessNewCamera == true && a.CanGetTranscodedVideoFromMobileServer == true);
    }

    [Fact]
    public void ConvertersMapFlagsToVisibilityAndArchiveToEnabled()
    {
        var culture = CultureInfo.InvariantCulture;
        var visible = new VisibilityConverter();
        var inverted = new InvertedVisibilityConverter();
        Assert.Equal((Visibility.Visible, Visibility.Collapsed), (visible.Convert(true, null, null, culture), visible.Convert(false, null, null, culture)));
        Assert.Equal((true, false), (visible.ConvertBack(Visibility.Visible, null, null, culture), visible.ConvertBack(Visibility.Collapsed, null, null, culture)));
        Assert.Equal((Visibility.Collapsed, Visibility.Visible), (inverted.Convert(true, null, null, culture), inverted.Convert(false, null, null, culture)));
        Assert.Equal((false, true), (inverted.ConvertBack(Visibility.Visible, null, null, culture), inverted.ConvertBack(Visibility.Collapsed, null, null, culture)));

        var enabled = new EnabledConverter();
        // EnabledConverter gives true only when the channel both allows archive and has archiving
        // on; any other value, even one that is not a ChannelDescription, gives false.
        Assert.Equal(true, enabled.Convert(new ChannelDescription { AllowedArchive = true, IsArchivingEnabled = true }, null, null, culture));
        Assert.Equal(false, enabled.Convert(new ChannelDescription { AllowedArchive = false, IsArchivingEnabled = true }, null, null, culture));
        Assert.Equal(false, enabled.Convert(new ChannelDescription { AllowedArchive = true, IsArchivingEnabled = false }, null, null, culture));
        Assert.Equal(false, enabled.Convert("not a channel", null, null, culture));
    }

    public interface IRegistered { }
    public interface INeverRegistered { }
    public class First : IRegistered { }
    public class Second : IRegistered { }

    [Fact]
    public void RegistryCreatesTheFirstRegistrationAndRefusesRepeats()
    {
        var creator = PlatformDependentCreator.Instance;
        creator.RegisterInterfaceRealization(typeof(IRegistered), typeof(First));
        creator.RegisterInterfaceRealization(typeof(IRegistered), typeof(Second));
        // A second, different type for the same interface is accepted, but repeating a pair
        // already registered throws; Assert.Throws needs exactly Exception, not a subclass.
        Assert.Throws<Exception>(() => creator.RegisterInterfaceRealization(typeof(IRegistered), typeof(First)));

        // The first registration wins, each call creates a new instance, and an interface never
        // registered gives null.
        var made = creator.GetRealization<IRegistered>();
        Assert.IsType<First>(made);
        Assert.NotSame(made, creator.GetRealization<IRegistered>());
        Assert.Null(creator.GetRealization<INeverRegistered>());
    }
}
