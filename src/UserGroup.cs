/*
 * Holds one user group's name, id and permission flags, and compares groups by value. The five
 * newer rights are nullable: a new instance starts them at false through the field initializers,
 * while the deserialization callback turns any value still null after loading into true.
 * SetAllRights grants every permission at once, and Equals and ToString work from the name and
 * flags only.
 */
using System;
using CydaTra;
using System.Runtime.Serialization;

namespace CydaTra
{
    public class UserGroup
    {
        /// <summary>
        /// Each instance starts with a fresh random Guid, which the setter or loaded data can
        /// replace; Equals never compares it, so two groups with different ids but the same name
        /// and rights are equal.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        private string _name;
        private bool _canConfigure;
        private bool _canShutdown;
        private bool _canChangeChannelMode;
        private bool _canManageRec;
        private bool _canAccessExpertMode;
        /// <summary>
        /// This and the next four flags are nullable so that a value absent from loaded data stays
        /// distinct from false; new groups get false here, while null left after loading becomes
        /// true in OnDeserializedMethod.
        /// </summary>
        private bool? _canPtz = false;
        private bool? _canReceiveSound = false;
        private bool? _canTransmitSound = false;
        private bool? _canAccessNewCamera = false;
        private bool? _canGetTranscodedVideoFromMobileServer = false;

        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool CanConfigure
        {
            get { return _canConfigure; }
            set { _canConfigure = value; }
        }

        public bool CanShutdown
        {
            get { return _canShutdown; }
            set { _canShutdown = value; }
        }

        public bool CanChangeChannelMode
        {
            get { return _canChangeChannelMode; }
            set { _canChangeChannelMode = value; }
        }

        public bool CanManageRec
        {
            get { return _canManageRec; }
            set { _canManageRec = value; }
        }

        public bool CanAccessExpertMode
        {
            get { return _canAccessExpertMode; }
            set { _canAccessExpertMode = value; }
        }

        public bool? CanPTZ
        {
            get { return _canPtz; }
            set { _canPtz = value; }
        }

        public bool? CanReceiveSound
        {
            get { return _canReceiveSound; }
            set { _canReceiveSound = value; }
        }

        public bool? CanTransmitSound
        {
            get { return _canTransmitSound; }
            set { _canTransmitSound = value; }
        }

        public bool? CanAccessNewCamera
        {
            get { return _canAccessNewCamera; }
            set { _canAccessNewCamera = value; }
        }

        public bool? CanGetTranscodedVideoFromMobileServer
        {
            get { return _canGetTranscodedVideoFromMobileServer; }
            set { _canGetTranscodedVideoFromMobileServer = value; }
        }

        /// <summary>
        /// Sets every flag to true, the nullable ones included; Name and Id are left as they are.
        /// </summary>
        public void SetAllRights()
        {
            CanAccessExpertMode = true;
            CanAccessNewCamera = true;
            CanChangeChannelMode = true;
            CanConfigure = true;
            CanGetTranscodedVideoFromMobileServer = true;
            CanManageRec = true;
            CanPTZ = true;
            CanReceiveSound = true;
            CanShutdown = true;
            CanTransmitSound = true;
        }


        /// <summary>
        /// Returns the name, so a group whose name was never set displays as null.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// The same reference returns true at once; otherwise the other object must be a UserGroup
        /// with an equal name (ordinal string comparison) and the same value in every flag. For
        /// nullable flags, null and false count as different, so a loaded group that still held
        /// null would not equal a new one holding false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (base.Equals(obj))
                return true;
            var uGr = obj as UserGroup;
            if(uGr != null)
            {
                if (_name != uGr._name)
                    return false;
                if (_canConfigure != uGr._canConfigure)
                    return false;
                if (_canManageRec != uGr._canManageRec)
                    return false;
                if (_canShutdown != uGr._canShutdown)
                    return false;
                if (_canAccessExpertMode != uGr._canAccessExpertMode)
                    return false;
                if (_canChangeChannelMode != uGr._canChangeChannelMode)
                    return false;
                if (_canPtz != uGr._canPtz)
                    return false;
                if (_canReceiveSound != uGr._canReceiveSound)
                    return false;
                if (_canTransmitSound != uGr._canTransmitSound)
                    return false;
                if (_canAccessNewCamera != uGr._canAccessNewCamera)
                    return false;
                if (_canGetTranscodedVideoFromMobileServer != uGr._canGetTranscodedVideoFromMobileServer)
                    return false;

            }else
                return false;
            //если сюда дошли, объекты равны
            return true;
        }

        /// <summary>
        /// Runs after deserialization and only touches nullable flags that are still null. Example:
        /// a group saved without CanPTZ loads with _canPtz null and leaves here with true, while a
        /// stored false stays false; the five plain bool flags are never changed here.
        /// </summary>
        [OnDeserialized()]
        private void OnDeserializedMethod(StreamingContext context)
        {
            if (!_canPtz.HasValue)
                _canPtz = true;
            if (!_canReceiveSound.HasValue)
                _canReceiveSound = true;
            if (!_canTransmitSound.HasValue)
                _canTransmitSound = true;
            if (!_canAccessNewCamera.HasValue)
                _canAccessNewCamera = true;
            if (!_canGetTranscodedVideoFromMobileServer.HasValue)
                _canGetTranscodedVideoFromMobileServer = true;
        }
    }
}
