/*
 * A named skin. Load puts its resources into the application and Unload takes them out again;
 * MainWindow keeps one skin loaded at a time and finds skins by Name.
 */
namespace ZalveLix.Skins;

public abstract class SkinBase
{
    protected SkinBase(string name)
    {
        Name = name;
    }

    /// <summary>
    /// The display name, shown in the Skins menu and mapped to the code saved in settings.
    /// </summary>
    public string Name { get; }

    public abstract void Load();

    public abstract void Unload();
}
