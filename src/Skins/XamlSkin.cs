/*
 * A skin whose resources come from a ResourceDictionary compiled into the application. Load
 * merges a fresh dictionary read from the pack URI into the application resources, so resource
 * lookups such as TryFindResource see its keys; Unload removes that dictionary again.
 */
using System;
using System.Windows;

namespace ZalveLix.Skins;

public class XamlSkin : SkinBase
{
    /// <summary>
    /// Pack URI of the skin's ResourceDictionary, for example
    /// pack://application:,,,/ZalveLix Free;component/Installer/Skins/System Light.xaml.
    /// </summary>
    private readonly Uri _uri;
    /// <summary>
    /// The dictionary merged by the last Load, or null while the skin is not loaded.
    /// </summary>
    private ResourceDictionary _resources;

    public XamlSkin(string name, Uri uri) : base(name)
    {
        _uri = uri;
    }

    public override void Load()
    {
        _resources = new ResourceDictionary { Source = _uri };
        Application.Current.Resources.MergedDictionaries.Add(_resources);
    }

    /// <summary>
    /// MainWindow also unloads a skin that was never loaded; removing null then does nothing.
    /// </summary>
    public override void Unload()
    {
        Application.Current.Resources.MergedDictionaries.Remove(_resources);
        _resources = null;
    }
}
