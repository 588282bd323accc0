using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Defines the keywords available for the commands.xml file.
    /// </summary>
    public sealed class Keywords
    {
        /// <summary>
        /// Keyword indicating support for Microsoft Compute Cluster
        /// </summary>
        public const string MSCC = "MSCC";
        /// <summary>
        /// Keyword indicating submission via the LSF scheduler
        /// through the LSF command directly
        /// </summary>
        public const string LSF = "LSF";
        /// <summary>
        /// Keyword indicating submission via the LSF scheduler
        /// through SSH
        /// </summary>
        public const string LSFSSH = "LSFSSH";
        /// <summary>
        /// Keyword indicating support for PBS scheduler
        /// through the PBS command directly
        /// </summary>
        public const string PBS = "PBS";
        /// <summary>
        /// Keyword indicating support for the PBS scheduler
        /// through SSH
        /// </summary>
        public const string PBSSSH = "PBSSSH";
        /// <summary>
        /// Keyword indicating support for parallel SSH
        /// </summary>
        public const string PSSH = "PSSH";
        /// <summary>
        /// Keyword indicating support for SGE scheduler
        /// through the SGE command directly
        /// </summary>
        public const string SGE = "SGE";
        /// <summary>
        /// Keyword indicating support for the SGE scheduler
        /// through SSH
        /// </summary>
        public const string SGESSH = "SGESSH";

        private Keywords() { }
        public static IEnumerable<string> Empty
        {
            // Each call returns a new array, so callers cannot share or alter one instance.
            get { return new string[] { }; }
        }

        public static IEnumerable<string> AllLSF
        {
            get { return new string[]{LSF, LSFSSH}; }
        }
        public static IEnumerable<string> AllPBS
        {
            get { return new string[]{PBS, PBSSSH}; }
        }
        public static IEnumerable<string> AllSGE
        {
            get { return new string[]{SGE, SGESSH}; }
        }

        /// <summary>
        /// This covers the direct and SSH variants of LSF, PBS and SGE, plus MSCC; PSSH is not
        /// included.
        /// </summary>
        public static IEnumerable<string> AllBatchQueue
        {
            get
            {
                var keywords = new List<string>();
                keywords.AddRange(AllLSF);
                keywords.AddRange(AllPBS);
                keywords.AddRange(AllSGE);
                keywords.Add(MSCC);
                return keywords;
            }
        }
    }
}
