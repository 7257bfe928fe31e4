namespace Jaw.Core.Files;

// What a container package declares itself to be: a plain file, or
// an application package.
public enum ContainerKind
{
    /// <summary>
    /// Numeric values are fixed because packages declare them.
    /// </summary>
    File = 0,
    AppPackage = 1
}
