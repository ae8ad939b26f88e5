namespace Mosel {

    /// <summary>
    /// Contains information on version numbers.
    /// </summary>
    public class XPRMVersion
    {
        /// <summary>
        /// Initializes a new instance of the XPRMVersion class from an encoded version number.
        /// </summary>
        /// <param name="number">Encoded version number</param>
        public XPRMVersion(int number)
        {
            // Encoded as major*1000000 + minor*1000 + release; for example, 3002001 is 3.2.1.
            this.Number = number;
        }

        /// <summary>
        /// Initializes a new instance of the XPRMVersion class.
        /// </summary>
        /// <param name="maj">Major number</param>
        /// <param name="min">Minor number</param>
        /// <param name="rel">Release number</param>
        public XPRMVersion(int maj, int min, int rel)
        {
            // Encoding is done by the native helper; the getters below assume the 1000000/1000
            // layout.
            Number = DllImports.XPRM_MKVER(maj, min, rel);
        }

        /// <summary>
        /// Release number.
        /// </summary>
        public int Number;

        /// <summary>
        /// The major version number
        /// </summary>
        public int Major
        {
            // Example: 3002001 / 1000000 = 3.
            get { return Number / 1000000; }
        }

        /// <summary>
        /// The minor version number
        /// </summary>
        public int Minor
        {
            // Example: (3002001 % 1000000) / 1000 = 2001 / 1000 = 2.
            get { return (Number % 1000000) / 1000; }
        }

        /// <summary>
        /// The release number
        /// </summary>
        public int Release
        {
            // Example: 3002001 % 1000 = 1. Minor and release values must stay below 1000 to decode
            // correctly.
            get { return ((Number % 1000000) % 1000); }
        }

        /// <summary>
        /// Returns a string representation of the XPRMVersion object by
        /// separating Major, Minor and Release numbers with ".".
        /// </summary>
        public override string ToString()
        {
            // Format is major.minor.release, for example "3.2.1".
            return Major + "." + Minor + "." + Release;
        }
    }
}
