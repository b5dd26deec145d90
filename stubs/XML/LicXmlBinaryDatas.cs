// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): binary data handed out with a leased licence;
// the licence file carries none, so a licence leased from it has an empty one.
using System;

namespace CALBEREL.Atlas.XML.License
{
    public class LicXmlBinaryDatas
    {
        public LicXmlBinaryDatas()
        {
            FileName = string.Empty;
            Date = DateTime.MinValue;
            Datas = new byte[0];
        }

        public string FileName { get; }

        public DateTime Date { get; }

        public byte[] Datas { get; }
    }
}
