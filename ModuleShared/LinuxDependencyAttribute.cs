/*
 * A class-only attribute that keeps the strings passed to its constructor in a public field.
 */
using System;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class LinuxDependencyAttribute : Attribute
    {
        public readonly string[] Dependencies;
        /// <summary>
        /// Keeps the array reference itself, so no arguments give an empty array.
        /// </summary>
        public LinuxDependencyAttribute(params string[] Dependencies) => this.Dependencies = Dependencies;
    }
}
