/*
 * Orders XML product licenses by numeric product code, then version, then edition, and uses the
 * concrete LICXmlProductLicense type only to break a full numeric tie. Compare resets the private
 * fields and parses both licenses' ProductInfo strings into them. It then asks AreEqual and IsLess
 * in that order, so the fields are scratch state that every Compare call overwrites. A parse
 * failure surfaces as a LICXmlProductLicenseComparerException whose message is built by the
 * GetInfos extension.
 */
namespace CALBEREL.Atlas.License.LeasedLicense
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Text;
    using XML.License;


    class LICXmlProductLicenseComparer : IComparer<ILICXmlProductLicense>
    {
        /// <summary>
        /// Parsed values of the first argument of the current Compare call; between calls they keep
        /// whatever the last call left.
        /// </summary>
        private int _firstCode;
        private int _firstEdition;
        private int _firstVersion;
        /// <summary>
        /// True only when the instance is the concrete LICXmlProductLicense class and not some
        /// other ILICXmlProductLicense implementation.
        /// </summary>
        private bool _isFirstAProduct;

        private int _secondCode;
        private int _secondEdition;
        private int _secondVersion;
        private bool _isSecondAProduct;

        /// <summary>
        /// Return values follow the IComparer sign convention, so List.Sort treats the first
        /// argument as the smaller one on LessThan.
        /// </summary>
        private const int Equal = 0;
        private const int LessThan = -1;
        private const int GreaterThan = 1;

        public LICXmlProductLicenseComparer()
        {
            InitProductInfos();
        }

        private void InitProductInfos()
        {
            _firstCode = 0;
            _firstEdition = 0;
            _firstVersion = 0;
            _secondCode = 0;
            _secondEdition = 0;
            _secondVersion = 0;
        }
        public int Compare(ILICXmlProductLicense firstToCompare, ILICXmlProductLicense secondToCompare)
        {
            InitProductInfos();
            ParseProductInfos(firstToCompare, secondToCompare);

            // Equality is settled first because IsLess alone cannot tell equal from greater;
            // anything that is neither equal nor less falls through to GreaterThan.
            if (AreEqual())
            {
                return Equal;
            }
            if (IsLess())
            {
                return LessThan;
            }
            return GreaterThan;
        }

        /// <summary>
        /// Code, Edition and Version must be integer strings such as "12". Any failure, such as a
        /// null string, a non-numeric value or a number beyond Int32, is rethrown wrapped, with the
        /// original exception kept as the inner one.
        /// </summary>
        private void ParseProductInfos(ILICXmlProductLicense firstToCompare, ILICXmlProductLicense secondToCompare)
        {
            try
            {
                _firstCode = int.Parse(firstToCompare.ProductInfo.Code);
                _firstEdition = int.Parse(firstToCompare.ProductInfo.Edition);
                _firstVersion = int.Parse(firstToCompare.ProductInfo.Version);
                _isFirstAProduct = firstToCompare is LICXmlProductLicense;
                _secondCode = int.Parse(secondToCompare.ProductInfo.Code);
                _secondEdition = int.Parse(secondToCompare.ProductInfo.Edition);
                _secondVersion = int.Parse(secondToCompare.ProductInfo.Version);
                _isSecondAProduct = secondToCompare is LICXmlProductLicense;
            }
            catch (Exception e)
            {
                throw new LICXmlProductLicenseComparerException(GetErrorMessage(firstToCompare, secondToCompare), e);
            }
        }

        private string GetErrorMessage(ILICXmlProductLicense firstToCompare, ILICXmlProductLicense secondToCompare)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("First: {0}", firstToCompare.GetInfos());
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("Second: {0}", secondToCompare.GetInfos());
            return stringBuilder.ToString();
        }

        private bool AreEqual()
        {
            return _firstCode == _secondCode
                   && _firstEdition == _secondEdition
                   && _firstVersion == _secondVersion
                   && _isFirstAProduct == _isSecondAProduct;
        }

        /// <summary>
        /// Code ranks above version, and version ranks above edition. Example: code 5, version 9,
        /// edition 3 against code 5, version 10, edition 0 is less, because the version decides
        /// before the edition is looked at.
        /// </summary>
        private bool IsLess()
        {
            // With all three numbers equal, a license that is not a LICXmlProductLicense sorts
            // before one that is; the reverse case returns false and becomes GreaterThan.
            if (_firstCode == _secondCode && _firstVersion == _secondVersion && _firstEdition == _secondEdition && !_isFirstAProduct && _isSecondAProduct)
            {
                return true;
            }

            if (_firstCode < _secondCode)
            {
                return true;
            }

            if (_firstCode == _secondCode && _firstVersion < _secondVersion)
            {
                return true;
            }

            if (_firstCode == _secondCode && _firstVersion == _secondVersion && _firstEdition < _secondEdition)
            {
                return true;
            }

            return false;
        }
    }

    static class ILICXmlProductLicenseExtensions
    {
        /// <summary>
        /// One-line description for comparer error messages, showing the type check and the raw,
        /// unparsed product strings.
        /// </summary>
        public static string GetInfos(this ILICXmlProductLicense productLicense)
        {
            return $"IsProduct: '{productLicense is LICXmlProductLicense}' ProductInfo.Code: '{productLicense.ProductInfo.Code}' " +
                   $"ProductInfo.Edition: '{productLicense.ProductInfo.Edition}' ProductInfo.Version: '{productLicense.ProductInfo.Version}'";
        }
    }

    /// <summary>
    /// Raised when a license's product fields can't be parsed; each constructor only forwards to
    /// the matching Exception constructor.
    /// </summary>
    class LICXmlProductLicenseComparerException : Exception
    {
        public LICXmlProductLicenseComparerException()
        {
        }

        public LICXmlProductLicenseComparerException(string message) : base(message)
        {
        }

        public LICXmlProductLicenseComparerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public LICXmlProductLicenseComparerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
