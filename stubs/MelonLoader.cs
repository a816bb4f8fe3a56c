// Stand-in for MelonLoader: only the members that the mod and its host call. Preferences are kept
// in UserData/MelonPreferences.cfg, a TOML file with a table per category, read and written by Tomlet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    /// <summary>
    /// Version and author are dropped here, while MelonLoader's attribute keeps them as properties.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string? author)
    {
        SystemType = type;
        Name = name;
    }

    public Type SystemType { get; }
    public string Name { get; }
}

public abstract class MelonMod
{
    private MelonLogger.Instance? logger;

    public MelonLogger.Instance LoggerInstance =>
        logger ??= new(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

    public virtual void OnInitializeMelon() { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnDeinitializeMelon() { }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string name;
        public Instance(string name) => this.name = name;
        public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{name}] [Warning] {text}");
        public void Error(string text) => Console.WriteLine($"[{name}] [Error] {text}");
    }
}

public static class MelonPreferences
{
    internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

    public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);

    internal static TomlDocument Load() =>
        File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
}

public sealed class MelonPreferences_Category
{
    private readonly string identifier;
    private readonly TomlTable? saved;
    private readonly Dictionary<string, Func<TomlValue>> entries = new();

    internal MelonPreferences_Category(string identifier)
    {
        this.identifier = identifier;
        saved = MelonPreferences.Load().TryGetValue(identifier, out TomlValue? table) ? table as TomlTable : null;
    }

    // An entry starts with the value saved for it, else with its default.
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
    {
        var entry = new MelonPreferences_Entry<T> { Value = default_value };
        if (saved != null && saved.TryGetValue(identifier, out TomlValue? value))
            entry.Value = TomletMain.To<T>(value);
        entries[identifier] = () => TomletMain.ValueFrom(entry.Value!);
        return entry;
    }

    // Writes this category's table into the file and keeps the others.
    public void SaveToFile(bool printmsg = true)
    {
        TomlDocument file = MelonPreferences.Load();
        var table = new TomlTable { ForceNoInline = true };
        foreach (var (name, value) in entries)
            table.Entries[name] = value();
        file.Entries[identifier] = table;
        Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath)!);
        File.WriteAllText(MelonPreferences.FilePath, file.SerializedValue);
    }
}

public sealed class MelonPreferences_Entry<T>
{
    public T Value { get; set; } = default!;
}
