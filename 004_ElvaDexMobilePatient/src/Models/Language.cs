/*
 * A bindable language entry. Each setter ignores a value equal to the current one (strings
 * compared ordinally) and otherwise raises PropertyChanged under the property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Models
{
  public class Language : INotifyPropertyChanged
  {
    private string name;
    private string description;
    private string cultureName;
    private bool selected;

    public string Name
    {
      get => name;
      set
      {
        if (string.Equals(name, value, System.StringComparison.Ordinal))
        {
          return;
        }

        name = value;
        OnPropertyChanged();
      }
    }

    public string Description
    {
      get => description;
      set
      {
        if (string.Equals(description, value, System.StringComparison.Ordinal))
        {
          return;
        }

        description = value;
        OnPropertyChanged();
      }
    }

    public string CultureName
    {
      get => cultureName;
      set
      {
        if (string.Equals(cultureName, value, System.StringComparison.Ordinal))
        {
          return;
        }

        cultureName = value;
        OnPropertyChanged();
      }
    }

    public bool Selected
    {
      get => selected;
      set
      {
        if (selected == value)
        {
          return;
        }

        selected = value;

        // SelectedText is computed from Selected and has no setter of its own, so its change must
        // be announced here or bound text would not refresh.
        OnPropertyChanged(nameof(SelectedText));
        OnPropertyChanged();
      }
    }
    
    /// <summary>
    /// One fixed character when selected, an empty string otherwise.
    /// </summary>
    public string SelectedText =>  Selected ? "\uF00C" : string.Empty;

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the setters can call this with no
    /// argument.
    /// </summary>
    public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
}
