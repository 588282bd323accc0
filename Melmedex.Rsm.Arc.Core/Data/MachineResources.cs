/*
 * Describes a quantity of machine capacity: execution units of one mode, memory and disk each in a
 * DataUnits unit, plus exclusive, empty and available flags. The operators compare, subtract, add,
 * divide and scale these values to decide whether a request fits a machine and what remains.
 * Memory and disk in different units are converted by powers of 1024, taken from the difference of
 * the enums' integer values. A negative memory or disk total on either side leaves that dimension
 * unchecked in comparisons, and leaves a's total unchanged in addition and subtraction. Values
 * round-trip through XML, and the per-unit figures are recomputed on read.
 */
using System;
using System.Globalization;
using System.Xml;
using Melmedex.Rsm.Utilities.Communication;

namespace Melmedex.Rsm.Arc.Core.Data
{
    public class MachineResources : IXmlConvertible<MachineResources>
    {
        /// <summary>
        /// Starts as an empty, available, non-exclusive zero capacity counted in cores and bytes.
        /// </summary>
        public MachineResources()
        {
            ExecutionUnitMode = ExecutionUnits.Cores;
            ExecutionUnitCount = 0;
            MemoryUnit = DataUnits.Byte;
            MemoryPerExecutionUnit = 0;
            TotalMemory = 0;
            DiskUnit = DataUnits.Byte;
            DiskPerExecutionUnit = 0;
            TotalDisk = 0;
            IsEmpty = true;
            Available = true;
        }

        /// <summary>
        /// Per-unit values are the total divided by the count, so 16 memory over 4 units gives 4.
        /// With a count of zero this is floating-point division: it gives infinity, or NaN for a
        /// zero total, instead of throwing. IsEmpty stays true.
        /// </summary>
        public MachineResources(ExecutionUnits execUnitMode, int executionUnitCount, DataUnits memoryUnit, double totalMemory,
                       DataUnits diskUnit, double totalDisk, bool exclusive)
            : this()
        {
            ExecutionUnitMode = execUnitMode;
            ExecutionUnitCount = executionUnitCount;
            MemoryUnit = memoryUnit;
            MemoryPerExecutionUnit = totalMemory / ExecutionUnitCount;
            TotalMemory = totalMemory;
            DiskUnit = diskUnit;
            DiskPerExecutionUnit = totalDisk / ExecutionUnitCount;
            TotalDisk = totalDisk;
            IsEmpty = true;
            Exclusive = exclusive;
        }

        /// <summary>
        /// Lets the operators set IsEmpty on their results; subtraction passes false.
        /// </summary>
        private MachineResources(ExecutionUnits execUnitMode, int executionUnitCount, DataUnits memoryUnit, double totalMemory,
                       DataUnits diskUnit, double totalDisk, bool exclusive, bool isEmpty)
            : this(execUnitMode, executionUnitCount, memoryUnit, totalMemory, diskUnit, totalDisk, exclusive)
        {
            IsEmpty = isEmpty;
        }

        public ExecutionUnits ExecutionUnitMode { get; private set; }

        public int ExecutionUnitCount { get; private set; }

        public DataUnits MemoryUnit { get; private set; }

        public double MemoryPerExecutionUnit { get; private set; }

        public double TotalMemory { get; private set; }

        public DataUnits DiskUnit { get; private set; }

        public double DiskPerExecutionUnit { get; private set; }

        public double TotalDisk { get; private set; }

        /// <summary>
        /// Checked by the comparison: a non-empty instance cannot take an exclusive request.
        /// </summary>
        public bool IsEmpty { get; private set; }

        /// <summary>
        /// When set, the comparison rejects any request that has execution units, and subtraction
        /// from this instance throws.
        /// </summary>
        public bool Exclusive { get; private set; }

        /// <summary>
        /// The only publicly settable flag. An unavailable instance fits nothing, and the flag is
        /// serialized only when writeDisklessData is true.
        /// </summary>
        public bool Available { get; set; }

        public static bool operator >=(MachineResources a, MachineResources b)
        {
            return AGreaterThanOrEqualsB(a, b);
        }

        /// <summary>
        /// C# requires comparison operators to be declared in pairs, so &lt;= and &gt; exist only
        /// to accompany &gt;= and &lt;, and they always throw NotSupportedException.
        /// </summary>
        public static bool operator <=(MachineResources a, MachineResources b)
        {
            throw new NotSupportedException("Using the <= operator is not valid on a MachineResources Object.  Use '<'");
        }

        public static bool operator >(MachineResources a, MachineResources b)
        {
            throw new NotSupportedException("Using the > operator is not valid on a MachineResources Object. Use '>'");
        }

        /// <summary>
        /// True whenever a cannot host b, including when a is unavailable or exclusive, not only
        /// when a is smaller.
        /// </summary>
        public static bool operator <(MachineResources a, MachineResources b)
        {
            return !(a >= b);
        }

        /// <summary>
        /// Takes request b out of available capacity a. Example with equal units: 8 cores and 16
        /// memory minus 2 cores and 4 memory gives 6 cores and 12 memory, marked not empty. The
        /// result is exclusive if b is, so afterwards nothing with execution units can be
        /// subtracted from it or fit into it.
        /// </summary>
        public static MachineResources operator -(MachineResources a, MachineResources b)
        {
            // A request with no execution units returns the same instance a, skipping every other
            // check, including memory and disk.
            if (b.ExecutionUnitCount <= 0)
                return a;
            if (a.ExecutionUnitMode != b.ExecutionUnitMode)
                throw new InvalidOperationException("Multiple Execution units are not allowed in a single instance");
            if (a.ExecutionUnitCount < b.ExecutionUnitCount)
                throw new InvalidOperationException("Can not subtract more execution units than are available");
            if(a.Exclusive)
                throw new InvalidOperationException("Can not add load to a machine that is in exclusive mode");

            bool exclusive = b.Exclusive;

            int execUnitCount = a.ExecutionUnitCount - b.ExecutionUnitCount;

            double mem;
            if (a.TotalMemory < 0)
                mem = a.TotalMemory;
            else if (b.TotalMemory < 0)
                mem = a.TotalMemory;
            else
            {
                // b is converted to a's unit: one unit step above a's multiplies b's total by
                // 1024, and one step below divides it by 1024.
                mem = a.TotalMemory - b.TotalMemory * (Math.Pow(1024, (int)b.MemoryUnit - (int)a.MemoryUnit));
                if (mem < 0)
                    throw new InvalidOperationException("Can not subtract more memory than is available");
            }

            double disk;
            if (a.TotalDisk < 0)
                disk = a.TotalDisk;
            else if (b.TotalDisk < 0)
                disk = a.TotalDisk;
            else
            {
                disk = a.TotalDisk - b.TotalDisk*(Math.Pow(1024, (int)b.DiskUnit - (int)a.DiskUnit));
                if (disk < 0)
                    throw new InvalidOperationException("Can not subtract more disk space than is available");
            }
            return new MachineResources(a.ExecutionUnitMode, execUnitCount, a.MemoryUnit, mem, a.DiskUnit, disk, exclusive, false);
        }

        public static MachineResources operator +(MachineResources a, MachineResources b)
        {
            // As with subtraction, a request without execution units returns a itself.
            if (b.ExecutionUnitCount <= 0)
                return a;
            bool exclusive = a.Exclusive;
            if (a.ExecutionUnitMode != b.ExecutionUnitMode)
                throw new InvalidOperationException("Multiple Execution units are not allowed in a single instance");

            // Example: 4 cores plus 2 cores gives 6. Memory and disk are added after converting
            // b's totals to a's units, with no limit check.
            int execUnitCount = a.ExecutionUnitCount + b.ExecutionUnitCount;

            double mem;
            if (a.TotalMemory < 0)
                mem = a.TotalMemory;
            else if (b.TotalMemory < 0)
                mem = a.TotalMemory;
            else
            {
                mem = a.TotalMemory + b.TotalMemory * (Math.Pow(1024, (int)b.MemoryUnit - (int)a.MemoryUnit));

            }

            double disk;
            if (a.TotalDisk < 0)
                disk = a.TotalDisk;
            else if (b.TotalDisk < 0)
                disk = a.TotalDisk;
            else
            {
                disk = a.TotalDisk + b.TotalDisk * (Math.Pow(1024, (int)b.DiskUnit - (int)a.DiskUnit));
            }
            return new MachineResources(a.ExecutionUnitMode, execUnitCount, a.MemoryUnit, mem, a.DiskUnit, disk, false, exclusive);
        }

        /// <summary>
        /// Counts how many copies of request b fit in a. It returns 0 when b does not fit at all,
        /// otherwise the smallest of the per-dimension counts. Memory and disk limit the count only
        /// when both totals are positive, and if nothing limits it the result is int.MaxValue.
        /// Example with equal units: a of 8 cores and 32 memory, b of 2 cores and 4 memory gives
        /// min(8, 4) = 4.
        /// </summary>
        public static int operator /(MachineResources a, MachineResources b)
        {
            if (!AGreaterThanOrEqualsB(a, b))
                return 0;

            int maxJobsDisk = int.MaxValue;
            int maxJobsMem = int.MaxValue;
            if (a.TotalDisk > 0 && b.TotalDisk > 0)
            {
                // The cast truncates toward zero, so a ratio of 10 to 4 gives 2.
                maxJobsDisk = (int) (a.TotalDisk/(b.TotalDisk*(Math.Pow(1024, (int) b.DiskUnit - (int) a.DiskUnit))));
                if (maxJobsDisk <= 1)
                    maxJobsDisk = int.MaxValue;
            }

            if (a.TotalMemory > 0 && b.TotalMemory > 0)
            {
                maxJobsMem = (int) (a.TotalMemory/(b.TotalMemory*(Math.Pow(1024, (int) b.MemoryUnit - (int) a.MemoryUnit))));
                if (maxJobsMem <= 1)
                    maxJobsMem = int.MaxValue;
            }

            if (a.ExecutionUnitMode != b.ExecutionUnitMode)
                throw new InvalidOperationException("Multiple Execution units are not allowed in a single instance");
            // A request with no execution units does not limit the count by cores.
            int maxJobsExec = b.ExecutionUnitCount > 0 ? a.ExecutionUnitCount/b.ExecutionUnitCount : int.MaxValue;

            return Math.Min(Math.Min(maxJobsDisk, maxJobsMem), maxJobsExec);
        }

        /// <summary>
        /// Scales the count and non-negative totals by b, keeps negative totals and Exclusive, and
        /// returns an instance with IsEmpty true. Example: 2 cores and 4 memory times 3 gives 6
        /// cores and 12 memory.
        /// </summary>
        public static MachineResources operator *(MachineResources a, int b)
        {
            return new MachineResources(a.ExecutionUnitMode, a.ExecutionUnitCount*b, a.MemoryUnit, a.TotalMemory >= 0 ? a.TotalMemory * b : a.TotalMemory, a.DiskUnit, a.TotalDisk >= 0 ? a.TotalDisk * b : a.TotalDisk, a.Exclusive);
        }

        /// <summary>
        /// Decides whether capacity a can take request b. The flag checks run first, so an
        /// exclusive or unavailable a, or a non-empty a facing an exclusive b, returns false before
        /// the mode check can throw. Memory and disk are skipped when either total is negative, and
        /// b's totals are converted to a's units before comparing.
        /// </summary>
        private static bool AGreaterThanOrEqualsB(MachineResources a, MachineResources b)
        {
            if (a.Exclusive && b.ExecutionUnitCount > 0)
                return false;
            if (!a.Available) 
                return false;
            if (!a.IsEmpty && b.Exclusive)
                return false;

            if (a.ExecutionUnitMode != b.ExecutionUnitMode)
                throw new InvalidOperationException("Multiple Execution units are not allowed in a single instance");

            if (a.ExecutionUnitCount < b.ExecutionUnitCount)
                return false;

            if (a.TotalMemory >= 0 && b.TotalMemory >= 0 && (a.TotalMemory < b.TotalMemory * (Math.Pow(1024, (int)b.MemoryUnit - (int)a.MemoryUnit))))
                return false;


            if (a.TotalDisk >= 0 && b.TotalDisk >= 0 && (a.TotalDisk < b.TotalDisk * (Math.Pow(1024, (int)b.DiskUnit - (int)a.DiskUnit))))
                return false;

            return true;
        }

        /// <summary>
        /// Writes child elements into the current element. Available is written only when
        /// writeDisklessData is true, and per-unit values are never written.
        /// </summary>
        public void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            writer.WriteElementString("executionUnitMode", ExecutionUnitMode.ToString());
            writer.WriteElementString("executionUnitCount", ExecutionUnitCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("memoryUnit", MemoryUnit.ToString());
            writer.WriteElementString("totalMemory", TotalMemory.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("diskUnit", DiskUnit.ToString());
            writer.WriteElementString("totalDisk", TotalDisk.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("empty", IsEmpty.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("exclusive", Exclusive.ToString(CultureInfo.InvariantCulture));
            if (writeDisklessData)
                writer.WriteElementString("available", Available.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteToXml(XmlTextWriter writer)
        {
            WriteToXml(writer, false);
        }

        /// <summary>
        /// Fills this instance and returns it. A missing required element makes the InnerText
        /// access throw NullReferenceException. A missing available element keeps the current
        /// value, which is true for a new instance.
        /// </summary>
        public MachineResources ReadFromXml(XmlNode node)
        {
            XmlNode entry = node.SelectSingleNode("executionUnitMode");
            ExecutionUnitMode = (ExecutionUnits) Enum.Parse(typeof (ExecutionUnits), entry.InnerText, true);
            entry = node.SelectSingleNode("executionUnitCount");
            ExecutionUnitCount = int.Parse(entry.InnerText);
            entry = node.SelectSingleNode("memoryUnit");
            MemoryUnit = (DataUnits) Enum.Parse(typeof (DataUnits), entry.InnerText, true);
            entry = node.SelectSingleNode("totalMemory");
            TotalMemory = double.Parse(entry.InnerText, CultureInfo.InvariantCulture);
            entry = node.SelectSingleNode("diskUnit");
            DiskUnit = (DataUnits) Enum.Parse(typeof (DataUnits), entry.InnerText, true);
            entry = node.SelectSingleNode("totalDisk");
            TotalDisk = double.Parse(entry.InnerText, CultureInfo.InvariantCulture);
            entry = node.SelectSingleNode("empty");
            IsEmpty = bool.Parse(entry.InnerText);
            entry = node.SelectSingleNode("exclusive");
            Exclusive = bool.Parse(entry.InnerText);
            entry = node.SelectSingleNode("available");
            if (entry != null)
                Available = bool.Parse(entry.InnerText);

            // Per-unit values are recomputed from the totals, with the same division-by-zero
            // results as the constructor when the count is zero.
            MemoryPerExecutionUnit = TotalMemory/ExecutionUnitCount;
            DiskPerExecutionUnit = TotalDisk/ExecutionUnitCount;
            return this;
        }
    }
}
