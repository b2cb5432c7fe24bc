/*
 * Loads and saves a list of reactions, each a key, id and emoji, through AppData under one fixed
 * JSON file name.
 */
namespace Pelravia;

internal sealed class MyReaction
{
    public string Key { get; set; } = "";

    public string Id { get; set; } = "";

    public string Emoji { get; set; } = "";
}

internal static class MyReactions
{
    private const string File = "my-reactions.json";

    public static List<MyReaction> Load() => AppData.Read<List<MyReaction>>(File);
    public static void Save(List<MyReaction> all) => AppData.Write(File, all);
}
