/*
 * Holds the XML-serializable archive fragment data passed to archive-fragment handlers: a list
 * wrapper stored under the element name ArchiveFragmentsList, and fragments that each carry an id
 * and a time span.
 */
namespace CydaTra
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public class GotArchiveFragmentsEventArgs : EventArgs
    {
        #region Properties

        public FragmentsList Fragments;

        #endregion
    }

    [XmlType(TypeName = "ArchiveFragmentsList")]
    public class FragmentsList
    {
        #region Properties

        [XmlArray]
        public List<ArchiveFragment> Fragments = new List<ArchiveFragment>();

        #endregion
    }

    [XmlType(TypeName = "ArchiveFragment")]
    public class ArchiveFragment : IComparable<ArchiveFragment>
    {
        #region Properties

        public Guid Id;
        public DateTime FromTime;
        public DateTime ToTime;

        #endregion

        /// <summary>
        /// Null sorts before any fragment, and equal ids compare equal whatever their times;
        /// otherwise fragments are ordered by FromTime.
        /// </summary>
        public int CompareTo(ArchiveFragment other)
        {
            if (other == null)
            {
                return 1;
            }
            if (Id == other.Id)
            {
                return 0;
            }
            return FromTime.CompareTo(other.FromTime);
        }
    }
}
