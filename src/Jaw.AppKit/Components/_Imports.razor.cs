namespace Jaw.AppKit.Components;

/// <summary>The Blazor imports file.</summary>
public class _Imports
{
    /// <summary>
    /// Never called; the class only carries the imports file's name.
    /// </summary>
    protected void Execute()
    {
    }
}
