/*
 * A site header that is itself the list of its studies. As an ObservableCollection<Study>, it
 * raises collection-change events when studies are added or removed. Its own setters raise
 * PropertyChanged through the collection's protected OnPropertyChanged(PropertyChangedEventArgs).
 * Each setter returns early on an equal value, with strings compared ordinally.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ElvaDex.Mobile.Patient.Models
{
  public class SiteGroup : ObservableCollection<Study>
  {
    private int id;
    private string name;
    private string description;
    private string website;
    private string code;
    private SiteLogos logos;

    public int Id { get => id; set
      {
        if (id == value)
        {
          return;
        }

        id = value;
        // The base collection offers only the overload taking event args, so the name is supplied
        // with nameof; renaming the property keeps the event in step.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Id)));
      }
    }

    public string Name { get => name; set
      {
        if (string.Equals(name, value, System.StringComparison.Ordinal))
        {
          return;
        }

        name = value;
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Name)));
      }
    }

    public string Description { get => description; set
      {
        if (string.Equals(description, value, System.StringComparison.Ordinal))
        {
          return;
        }

        description = value;
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Description)));
      }
    }

    public string Website { get => website; set
      {
        if (string.Equals(website, value, System.StringComparison.Ordinal))
        {
          return;
        }

        website = value;
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Website)));
      }
    }

    public string Code { get => code; set
      {
        if (string.Equals(code, value, System.StringComparison.Ordinal))
        {
          return;
        }

        code = value;
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Code)));
      }
    }

    public SiteLogos Logos { get => logos; set
      {
        // SiteLogos has no Equals override, so this compares references: a new instance holding
        // identical strings still raises a change.
        if (object.Equals(logos, value))
        {
          return;
        }

        logos = value;
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Logos)));
      }
    }
  }
}
