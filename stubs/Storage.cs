// Stands in for XNA 4.0's Microsoft.Xna.Framework.Storage namespace, which MonoGame does not have.
// Only the namespace is needed (files import it); saves go through IsolatedStorage.
namespace Microsoft.Xna.Framework.Storage
{
    /// <summary>
    /// Placeholder that keeps the namespace in existence; it has no members.
    /// </summary>
    public static class StorageDevice
    {
    }
}
