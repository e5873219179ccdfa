/*
 * Describes the firmware version record read from the fixed address 0x30000000. The numbered
 * fields set the order in which properties are serialised, and the text fields have the given byte
 * sizes. ApplicationVer parses the version string and adds up to five characters of the commit ID.
 */
using System;
using System.Linq;

namespace DiagProtocol
{
    public  class VersionBlock : VA_Object
    {
        public override uint VA { get => 0x30000000; }

        [FieldSize(16)]
        [SerialisationField(0)]
        public string ApplicationName { get; set; } = "";

        [FieldSize(16)]
        [SerialisationField(1)]
        public string ApplicationVerStr { get; set; } = "";

        [FieldSize(32)]
        [SerialisationField(2)]
        public string DateTime { get; set; } = "";

        [FieldSize(64)]
        [SerialisationField(3)]
        public string CommitID { get; set; } = "";

        [FieldSize(16)]
        [SerialisationField(4)]
        public string CompilerVer { get; set; } = "";

        [SerialisationField(5)]
        public uint ApplicationIFCfgVer { get; set; }

        [SerialisationField(6)]
        public uint ApplicationIFCfgVA { get; set; }


        /// <summary>
        /// Substring with Math.Min keeps a CommitID shorter than five characters from throwing. An
        /// empty CommitID gives an empty suffix.
        /// </summary>
        public U_SemVer ApplicationVer { get => new U_SemVer(GetVersionNumber(0), GetVersionNumber(1), GetVersionNumber(2), null, CommitID.Substring(0, Math.Min(5, CommitID.Length))); }

        /// <summary>
        /// Strips leading 'V' characters and splits on '.'. Exactly three parts are required,
        /// otherwise the result is 0. For example, "V1.2.3" with partIdx 1 gives 2, while "1.2"
        /// gives 0, and so does a part that does not parse.
        /// </summary>
        private int GetVersionNumber(int partIdx)
        {
            int res = 0;

            if (ApplicationVerStr != null)
            {
            String [] s = ApplicationVerStr.TrimStart(new char[]{ 'V' }).Split('.');
                if (s.Length == 3)
                {
                    int.TryParse(s[partIdx], out res);
                }
            }

            return res;
        }
    }
}
