/*
 * Describes a machine's CPUs as socket count, per-socket core and thread counts, plus vendor and
 * model text, with value equality for comparing two descriptions.
 */
namespace ModuleShared
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public struct ProcessorInfo : IEquatable<ProcessorInfo>
    {
        /// <summary>
        /// new ProcessorInfo() runs the explicit constructor, so Empty has zero counts and empty
        /// strings rather than null ones.
        /// </summary>
        public static ProcessorInfo Empty { get; } = new ProcessorInfo();

        public int Sockets;
        public int Cores;
        public int Threads;

        public string Vendor;
        public string ModelName;

        // if meaningful, update the following functions as well
        public int TotalCores => Sockets * Cores;
        /// <summary>
        /// For example 2 sockets with 8 cores and 16 threads each give 16 total cores and 32 total
        /// threads.
        /// </summary>
        public int TotalThreads => Sockets * Threads;

        public ProcessorInfo()
        {
            Sockets = 0;
            Cores = 0;
            Threads = 0;

            Vendor = string.Empty; ;
            ModelName = string.Empty;
        }

        public override bool Equals(object obj)
        {
            if (obj is ProcessorInfo other) return Equals(other);

            return false;
        }

        public bool Equals(ProcessorInfo other)
        {
            // Vendor is not compared, so two values differing only in Vendor are equal;
            // GetHashCode mixes the same four fields, keeping equal values on equal hashes.
            return Sockets == other.Sockets &&
                Cores == other.Cores &&
                Threads == other.Threads &&
                ModelName == other.ModelName;
        }

        public override int GetHashCode()
        {
            var hashCode = -663480221;
            hashCode = hashCode * -1521134295 + Sockets.GetHashCode();
            hashCode = hashCode * -1521134295 + Cores.GetHashCode();
            hashCode = hashCode * -1521134295 + Threads.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ModelName);
            return hashCode;
        }

        public static bool operator ==(ProcessorInfo left, ProcessorInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ProcessorInfo left, ProcessorInfo right)
        {
            return !(left == right);
        }
    }
}
