/*
 * Builds a TimeSpan from days, hours, minutes and seconds read as XML attributes; any left unset
 * stay zero.
 */
namespace IxlaNo.Configuration
{
    using System.Xml.Serialization;

    public class TimeSpanConfiguration
    {
        private int _days;
        private int _hours;
        private int _minutes;
        private int _seconds;

        public System.TimeSpan CreateTimeSpan()
        {
            // Parts may exceed their usual range and are added up, e.g. Hours 25 and Minutes 90
            // give 1 day 2 h 30 min; a total beyond TimeSpan's range throws
            // ArgumentOutOfRangeException.
            return new System.TimeSpan(Days, Hours, Minutes, Seconds);
        }

        [XmlAttribute("Days")]
        public int Days {
            get { return _days; }
            set { _days = value; }
        }

        [XmlAttribute("Hours")]
        public int Hours {
            get { return _hours; }
            set { _hours = value; }
        }

        [XmlAttribute("Minutes")]
        public int Minutes {
            get { return _minutes; }
            set { _minutes = value; }
        }

        [XmlAttribute("Seconds")]
        public int Seconds {
            get { return _seconds; }
            set { _seconds = value; }
        }
    }
}
