/*
 * Defines Entry, a small record that pairs a display name with a path, a kind and a lookup key
 * taken from the name.
 */
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

internal class Entry {
    public string Name, Path, Kind, Key, Image, Location;

    /// <summary>
    /// Key comes from Catalog.Fold of the name. Image and Location fall back to the path when null,
    /// so both are set whenever path is.
    /// </summary>
    public Entry(string name, string path, string kind, string image = null, string folder = null) {
        Name = name; Path = path; Kind = kind; Key = Catalog.Fold(name);
        Image = image ?? path; Location = folder ?? path;
    }
}
