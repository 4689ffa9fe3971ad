// Stand-in for the ServerSync namespace (host library): the plug-in imports it but uses no type from it.
namespace ServerSync { internal static class NamespaceMarker { } }
