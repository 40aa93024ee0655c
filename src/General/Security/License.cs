using System;
using System.IO;
using System.Linq;

namespace General.Security {
    /// <summary>
    /// Serializable License serves as a transport encapsulation of signed licenses.
    /// </summary>
    public class License {

        /// <summary>
        /// XmlSerializer writes these only through the public read/write properties below; the
        /// fields alone would not be serialized.
        /// </summary>
        private string license_terms;
        private string signature;

        /// <summary>
        /// The terms of the license (in this case a set of serialized terms).
        /// </summary>
        public string LicenseTerms {
            get { return license_terms; }
            set { license_terms = value; }
        }

        /// <summary>
        /// The signature of the license.
        /// </summary>
        public string Signature {
            get { return signature; }
            set { signature = value; }
        }
        

        /// <summary>
        /// Saves the license to a specified file.
        /// </summary>
        public void Save(string fileName) {
            // Stores the two strings as they are; no signing or checking happens in this class.
            General.IO.Serializer.Save(this, fileName);
        }

        /// <summary>
        /// Saves the object to a stream.
        /// </summary>
        public void Save(Stream stream) {
            General.IO.Serializer.Save(this, stream);
        }

        /// <summary>
        /// Reads a license from a file.
        /// </summary>
        public static License Load(string fileName) {
            // The file is opened with FileMode.Open, so a missing file throws instead of yielding
            // an empty license.
            return General.IO.Serializer.Load<License>(new FileInfo(fileName));
        }

        /// <summary>
        /// Reads a license from a stream.
        /// </summary>
        public static License Load(Stream data) {
            return General.IO.Serializer.Load<License>(data);
        }

    }


}
