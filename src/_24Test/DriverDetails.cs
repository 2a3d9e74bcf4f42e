/*
 * Holds two DriverDetail values, with internal properties that read and write the same public
 * fields.
 */
namespace _24Test
{
    public class DriverDetails
    {
        public DriverDetail RR;
        public DriverDetail GamePad;

        internal DriverDetail RR1
        {
            get { return RR; }
            set { RR = value; }
        }

        internal DriverDetail GamePad1
        {
            get { return GamePad; }
            set { GamePad = value; }
        }
    }
}
