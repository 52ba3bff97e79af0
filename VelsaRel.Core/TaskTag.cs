/*
 * Tag definitions with two built-in tags, whose fixed ids drive TaskItem.Priority, plus a palette
 * of color names.
 */
namespace VelsaRel.Core;

public sealed record TaskTag(string Id, string Name, string Color)
{
    public const string Important = "builtin:important";
    public const string Urgent = "builtin:urgent";

    public static IReadOnlyList<TaskTag> BuiltIn { get; } =
    [
        new(Important, "重要", "orange"),
        new(Urgent, "紧急", "red")
    ];

    public static IReadOnlyList<string> Colors { get; } =
        ["orange", "red", "blue", "green", "purple", "pink"];
}
