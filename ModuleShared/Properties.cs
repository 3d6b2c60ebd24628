using System.Runtime.CompilerServices;

// The example host stands in for the core, which builds the instance info and sets the session.
[assembly: InternalsVisibleTo("PluginHost")]
