/*
 * Carries the settings read by SecJobPreprocessor: the architecture and mode drive the conversion
 * decision, the factory builds the SEC input writer, and the flag decides whether jobs already
 * using SEC get standard data. Properties are set only by the constructors.
 */
using System;
using Melmedex.Rsm.Client.Core.Data.Runtime;


namespace Melmedex.Rsm.Client.Sec
{
    class SecPreprocessorOptions
    {
        internal SecPreprocessorOptions(ClientArchitecture arch, SecConversionMode mode, Func<string, string, ISecInputWriter> inputWriterFactory, bool addStandardSecJobDataToJobsThatAlreadyUseSec)
        {
            this.Architecture = arch;
            this.ConversionMode = mode;
            this.InputWriterFactory = inputWriterFactory;
            this.AddStandardSecJobDataToJobsThatAlreadyUseSec = addStandardSecJobDataToJobsThatAlreadyUseSec;
        }

        /// <summary>
        /// Uses SecInputWriter by default, passing the factory's two strings straight to its
        /// constructor.
        /// </summary>
        internal SecPreprocessorOptions(ClientArchitecture arch, SecConversionMode mode, bool addStandardSecJobDataToJobsThatAlreadyUseSec)
            : this(arch, mode, (wd, sn) => new SecInputWriter(wd, sn), addStandardSecJobDataToJobsThatAlreadyUseSec)
        {
        }

        internal Func<string, string, ISecInputWriter> InputWriterFactory { get; private set; }
        internal ClientArchitecture Architecture { get; private set; }
        internal SecConversionMode ConversionMode { get; private set; }
        internal bool AddStandardSecJobDataToJobsThatAlreadyUseSec { get; private set; }
    }
}
