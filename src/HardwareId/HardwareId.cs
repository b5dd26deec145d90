/*
 * Builds a machine identification string from a network adapter address and a registry-stored
 * value obtained through an IHardwareIdReader, and checks supplied strings against it. GetId joins
 * the two values, hashes them with MD5, renders the 16 hash bytes as 26 characters from a
 * 32-character alphabet, appends a checksum from ATHardwareIdCrc and inserts a hyphen after every
 * fifth character. The result is cached under a lock and rebuilt on the next call once it is an
 * hour old. Check strips an optional package-version prefix and all hyphens from both sides and
 * compares them ignoring case.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CALBEREL.Atlas.License.HardwareId
{
    /// <summary>
    /// Represents an instance of a hardware identification.
    /// </summary>
    internal class HardwareId : IHardwareId
    {
        private readonly IHardwareIdReader _hardwareIdReader;
        private readonly ATHardwareIdCrc _crc;

        private DateTime? _lastReadTime;
        /// <summary>
        /// Empty until the first successful build; an empty value is what marks the cache as
        /// unfilled.
        /// </summary>
        private string _id;
        /// <summary>
        /// Guards _id and _lastReadTime so concurrent callers do not build the id at the same time.
        /// </summary>
        private readonly object _sync;

        /// <summary>
        /// Two-character prefix that Check removes from an incoming id before comparing; ids built
        /// here never carry it.
        /// </summary>
        public const string LicensePackageVersion = "02";

        public HardwareId()
            : this(new HardwareIdReader())
        {}

        internal HardwareId(IHardwareIdReader hardwareIdReader)
        {
            _hardwareIdReader = hardwareIdReader;

            _sync = new object();
            _crc = new ATHardwareIdCrc();
            _id = string.Empty;
        }

        /// <summary>
        /// Returns the current id. If none is cached or the cached one is older
        /// than an hour, a new id is created out of the hidden registered info
        /// and the network adapter mac address.
        /// After this, the current id is cached so it does not need to be recreated
        /// everytime.
        /// </summary>
        public string GetId()
        {
            string macAddress = string.Empty;
            string hiddenGuid = string.Empty;

            // Reads, build and cache update all happen inside the lock, so a caller arriving
            // during a build waits and then gets the cached value.
            lock (_sync)
            {
                // return from current if available
                if (IsIdChached && IsCachedIdStillValid())
                    return _id;

                try
                {
                    // Any failure from the reader is wrapped in ATHardwareIdException, which Check
                    // catches and reports as an invalid id.
                    macAddress = _hardwareIdReader.GetMacAddress();
                }
                catch (Exception e)
                {
                    throw new ATHardwareIdException("Get DATA1 exception", e);
                }


                try
                {
                    hiddenGuid = _hardwareIdReader.GetHiddenGuid();
                }
                catch (Exception e)
                {
                    throw new ATHardwareIdException("Get DATA2 exception", e);
                }


                try
                {
                    _id = EncodeAndFormat(macAddress, hiddenGuid);
                    // Set only after encoding succeeds, so a failed build leaves the previous id
                    // and time in place.
                    _lastReadTime = DateTime.Now;

                    return _id;
                }
                catch (Exception e)
                {
                    throw new ATHardwareIdException("Get DATA3 exception", e);
                }
            }
        }

        private bool IsIdChached
        {
            get
            {
                return string.IsNullOrEmpty(_id) == false;
            }
        }

        private bool IsCachedIdStillValid()
        {
            // No timestamp means nothing was built yet; IsIdChached is then false, so no stale id
            // is returned through this branch.
            if (_lastReadTime.HasValue == false)
                return true;

            // Example: an id built at 10:00 local time is reused until just before 11:00; a call
            // at or after 11:00 rebuilds it.
            return _lastReadTime.Value.AddHours(1.0) > DateTime.Now;
        }

        /// <summary>
        /// Combines and encodes the mac address and the hiddenGuid to an
        /// hardware identification string.
        /// </summary>
        private string EncodeAndFormat(string macAddress, string hiddenGuid)
        {
            // Plain concatenation without a separator, so only the combined text reaches the hash.
            string toEncode = string.Format("{0}{1}", macAddress, hiddenGuid);
            string encoded = Encode(toEncode);
            string formatted = Format(encoded);

            return formatted;
        }

        internal virtual string Encode(string toEncode)
        {
            // Example: the 16-byte MD5 digest becomes 26 characters, and the checksum is computed
            // over those characters, not over the raw input.
            string encoded = ToBase32(toEncode);
            string checksum = _crc.Get(encoded);

            return string.Format("{0}{1}", encoded, checksum);
        }

        private string ToBase32(string toEncode)
        {
            // Bytes follow the system's default code page, so the same text with non-ASCII
            // characters may hash differently on machines with different code pages.
            byte[] bytes = Encoding.Default.GetBytes(toEncode);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] data = md5.ComputeHash(bytes);
            string result = ToBase32(data);

            return result;
        }

        /// <summary>
        /// Packs bits least significant first into 5-bit groups, each indexing KEYS. digit marks
        /// how far the next group reaches into the current byte: below 8 it lies inside the byte,
        /// at 8 it ends at the top bit, above 8 it spans into the next byte. Every 5 bytes yield 8
        /// characters; 16 bytes give 26, the last holding only 3 bits.
        /// </summary>
        private string ToBase32(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            byte b;
            const string KEYS = "QAZ2WSX3EDC4RFV5TGB6YHN7UJM8K9LP";

            int digit = 5;
            int i = 0;
            while (i < bytes.Length)
            {
                if (digit > 8)
                {
                    // Spanning case: the high bits of the current byte form the low part of the
                    // group and the low bits of the next byte are shifted in above them. Example
                    // with digit 10: top 3 bits of byte 0 plus low 2 bits of byte 1, then digit
                    // becomes 7.
                    b = (byte) ((bytes[i++] >> (digit - 5)));
                    // After the last byte there is nothing to add, so the group keeps only the
                    // remaining high bits.
                    if (i != bytes.Length)
                        b = (byte) ((((byte) (bytes[i] << (16 - digit))) >> 3) | b);
                    digit = digit - 3;
                }
                else
                {
                    if (digit == 8)
                    {
                        b = (byte) ((bytes[i++] >> 3));
                        digit = digit - 3;
                    }
                    else
                    {
                        // The byte cast after the left shift drops bits above the group before the
                        // right shift aligns it. Example with digit 5: the low 5 bits of the byte,
                        // then digit becomes 10.
                        b = ((byte) (((byte) (bytes[i] << (8 - digit))) >> 3));
                        digit = digit + 5;
                    }
                }

                builder.Append(KEYS[b]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Example: "ABCDEFGHIJK" becomes "ABCDE-FGHIJ-K"; a hyphen is written only before a sixth
        /// character, so none trails.
        /// </summary>
        private string Format(string encoded)
        {
            string result = string.Empty;
            const int SPLIT_COUNT = 5;

            int counter = 0;
            for (int i = 0; i < encoded.Length; i++)
            {
                if (counter >= SPLIT_COUNT)
                {
                    result = result + "-";
                    counter = 0;
                }

                counter++;
                result = result + encoded[i];
            }

            return result;
        }

        /// <summary>
        /// Checks the given string against the current hardware identification.
        /// </summary>
        public HardwareIdCheckResult Check(string idToCheck)
        {
            // Checked first and reported with its own result; with HardwareIdReader, any failure
            // inside this lookup is logged and yields false, which also ends here.
            if (_hardwareIdReader.ExistsNetworkAdapter() == false)
                return HardwareIdCheckResult.NetworkAdapterMissing;

            try
            {
                // The prefix is removed whenever the string starts with it, e.g. "02ABCDE-..." is
                // compared as "ABCDE-...".
                if (StartsWithLicensePackageVersion(idToCheck))
                    idToCheck = RemoveLicensePackageVersion(idToCheck);

                string currentId = GetId();

                currentId = RemoveHyphen(currentId);
                idToCheck = RemoveHyphen(idToCheck);

                // Hyphens are gone from both sides and case is ignored, so "abcdefghij" matches
                // "ABCDE-FGHIJ".
                if (IsEqual(idToCheck, currentId))
                    return HardwareIdCheckResult.Valid;
            }
            catch (ATHardwareIdException) {}

            // Reached on a mismatch or when GetId failed with ATHardwareIdException; other
            // exception types propagate to the caller.
            return HardwareIdCheckResult.InvalidHardwareId;
        }

        private bool StartsWithLicensePackageVersion(string toCheck)
        {
            return toCheck.StartsWith(LicensePackageVersion);
        }

        private string RemoveLicensePackageVersion(string toCheck)
        {
            string noLicenseVersion = toCheck.Substring(LicensePackageVersion.Length);
            return noLicenseVersion;
        }

        private string RemoveHyphen(string id)
        {
            return id.Replace("-", "");
        }

        private static bool IsEqual(string toCheck, string currentId)
        {
            return string.Compare(currentId, toCheck, true) == 0;
        }
    }
}
