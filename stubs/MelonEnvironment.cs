// Stand-in for MelonLoader's MelonEnvironment.
using System.IO;

namespace MelonLoader.Utils;

public static class MelonEnvironment
{
    // The game's folder is the working directory.
    public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
}
