/*
 * Attribute holding four text values (description, help text, shorthand and alias) that are set
 * only through its constructor.
 */
namespace InstanceManagerCLI
{
    public sealed class ConsoleTaskAttribute : Attribute
    {
        /// <summary>
        /// Each argument defaults to an empty string, so an omitted value reads back as empty, not
        /// null.
        /// </summary>
        public ConsoleTaskAttribute(string Description = "", string HelpText = "", string ShortHand = "", string Alias = "")
        {
            this.Description = Description;
            this.HelpText = HelpText;
            this.ShortHand = ShortHand;
            this.Alias = Alias;
        }

        public string Description { get; private set; }
        public string HelpText { get; private set; }
        public string ShortHand { get; private set; }
        public string Alias { get; private set; }
    }
}
