using System.IO;

namespace Wendigo;

internal static class Resource
{
    /// The bytes of an embedded resource of the plug-in; a missing one throws, naming it.
    internal static byte[] Embedded(string name)
    {
        using var s = typeof(Resource).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Embedded resource not found: " + name);
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }
}
