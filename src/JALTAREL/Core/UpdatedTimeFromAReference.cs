using System;

namespace JALTAREL.Core
{
    /// <summary>
    /// Keeps a fixed offset from a reference clock, so ReferenceTime advances with the device
    /// clock.
    /// </summary>
    public class UpdatedTimeFromAReference
    {
        /// <summary>
        /// The stored difference is a signed value from UtcNow - value; subtracting it gives the
        /// reference back on either side of the device's clock.
        /// </summary>
        bool _isAdanced = false;
        TimeSpan _diffTime = new TimeSpan();

        public UpdatedTimeFromAReference() { }
        
        public UpdatedTimeFromAReference(UpdatedTimeFromAReference time)
        {
            _diffTime = time._diffTime;
            _isAdanced = time._isAdanced;
        }

        public DateTime ReferenceTime
        {
            get
            {
                DateTime newTime;
                if (_isAdanced)
                    newTime = DateTime.UtcNow - _diffTime;
                else
                    newTime = DateTime.UtcNow - _diffTime;
                // Converted to local time, matching the local-time comparisons used for promotion
                // periods.
                return newTime.ToLocalTime();
            }
        }

        public DateTime SetReferenceTime
        {
            set
            {
                // A value with Kind Local is not converted before comparison with UtcNow, so
                // callers should pass UTC.
                if(DateTime.UtcNow >= value)
                {
                    _isAdanced = true;
                }
                else
                {
                    _isAdanced = false;
                }
                _diffTime = DateTime.UtcNow - value;
            }
        }
    }
}
