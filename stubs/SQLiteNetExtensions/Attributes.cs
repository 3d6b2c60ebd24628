// Stand-in for the relationship attributes of SQLiteNetExtensions, which is not served here.
// Only the attributes the records use: a foreign key is an indexed column, and the navigation
// properties are ignored by sqlite-net. The host's datastore reads them to fill and link children.
using SQLite;

namespace SQLiteNetExtensions.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class ForeignKeyAttribute(Type foreignType) : IndexedAttribute
{
    public Type ForeignType { get; } = foreignType;
}

[AttributeUsage(AttributeTargets.Property)]
public class OneToManyAttribute : IgnoreAttribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public class ManyToOneAttribute : IgnoreAttribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public class TextBlobAttribute(string textProperty) : IgnoreAttribute
{
    public string TextProperty { get; } = textProperty;
}
