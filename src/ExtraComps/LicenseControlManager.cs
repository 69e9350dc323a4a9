using System;

namespace GalneTix.ExtraComps
{
    /// <summary>
    /// Holds the data of a special code event for FrostTouchEventForm.
    /// </summary>
    public static class LicenseControlManager
    {
        /// <summary>
        /// An event as the form shows it: its category title, the arms it unlocks and its end date.
        /// </summary>
        public class FrostTouchEvent
        {
            public string Category { get; set; }
            public int MaxArms { get; set; }
            public DateTime EndDate { get; set; }
        }
    }
}
