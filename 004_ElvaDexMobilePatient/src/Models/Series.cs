/*
 * A bindable series model: each setter ignores an unchanged value and otherwise raises
 * PropertyChanged. GetImage downloads a 100 by 100 thumbnail through RaltaBex, using either the
 * study route or the share-code route. It caches the result in a private field and announces
 * Thumbnail so that bound views reload it. Failures are swallowed, so a later call can try again.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Cores;

namespace ElvaDex.Mobile.Patient.Models
{
  public class Series : INotifyPropertyChanged
  {
    private ImageSource thumbnail;
    private Guid guid;
    private Guid studyGuid;
    private Study study;
    private string seriesInstanceUid;
    private string modality;
    private string seriesNumber;
    private string seriesDescription;
    private int numberOfSeriesRelatedInstances;
    private DateTime lastImageReceived;
    private System.Collections.Generic.List<Sop> sops;
        public Guid GUID { get { return guid; } set { if (guid == value) return; guid = value; OnPropertyChanged(); } }
        /// <summary>
        /// JsonProperty maps this member to the camel-case key studyGuid.
        /// </summary>
        [JsonProperty("studyGuid")]
        public Guid StudyGUID { get { return studyGuid; } set { if (studyGuid == value) return; studyGuid = value; OnPropertyChanged(); } }
        public Study Study { get { return study; } set { if (Object.Equals(study, value)) return; study = value; OnPropertyChanged(); } }
    public string SeriesInstanceUid { get => seriesInstanceUid; set
      {
        if (string.Equals(seriesInstanceUid, value, StringComparison.Ordinal))
        {
          return;
        }

        seriesInstanceUid = value;
        OnPropertyChanged();
      }
    }

    public string Modality { get => modality; set
      {
        if (string.Equals(modality, value, StringComparison.Ordinal))
        {
          return;
        }

        modality = value;
        OnPropertyChanged();
      }
    }

    public string SeriesNumber { get => seriesNumber; set
      {
        if (string.Equals(seriesNumber, value, StringComparison.Ordinal))
        {
          return;
        }

        seriesNumber = value;
        OnPropertyChanged();
      }
    }

    public string SeriesDescription { get => seriesDescription; set
      {
        if (string.Equals(seriesDescription, value, StringComparison.Ordinal))
        {
          return;
        }

        seriesDescription = value;
        OnPropertyChanged();
      }
    }

    public int NumberOfSeriesRelatedInstances { get => numberOfSeriesRelatedInstances; set
      {
        if (numberOfSeriesRelatedInstances == value)
        {
          return;
        }

        numberOfSeriesRelatedInstances = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// DateTime.Equals compares ticks only, so a value that differs just in Kind counts as
    /// unchanged and raises nothing.
    /// </summary>
    public DateTime LastImageReceived { get => lastImageReceived; set
      {
        if (DateTime.Equals(lastImageReceived, value))
        {
          return;
        }

        lastImageReceived = value;
        OnPropertyChanged();
      }
    }
        /// <summary>
        /// Object.Equals on a List compares references, so assigning the same list instance raises
        /// nothing even if its contents changed.
        /// </summary>
        public System.Collections.Generic.List<Sop> Sops { get { return sops; } set { if (Object.Equals(Sops, value)) return; sops = value; OnPropertyChanged(); } }

        /// <summary>
        /// Stays null until GetImage has stored a downloaded thumbnail.
        /// </summary>
        public ImageSource Thumbnail => thumbnail ?? null;
    public event PropertyChangedEventHandler PropertyChanged;

    public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// When a cached thumbnail exists, it is returned at once. A fresh download stores the
    /// thumbnail and notifies Thumbnail, but the method still returns null, so callers get the new
    /// image through Thumbnail or a binding.
    /// </summary>
    public async Task<ImageSource> GetImage(string shareCode = "")
    {
      try
      {

                if (thumbnail!=null) {
                    return thumbnail;
                }

        var url = string.Empty;
     

        // An empty or whitespace share code selects the route keyed by Study.StudyInstanceUid,
        // which requires Study to be set; a null Study throws here and ends in the catch.
        // Otherwise the share code takes that path segment and the URL ends in /shareCode.
        if (string.IsNullOrWhiteSpace(shareCode))
        {
          url = $"{RaltaBex.ElvaDexServer}/api/v1/images/{Study.StudyInstanceUid}/{SeriesInstanceUid}/thumbnail?height=100&width=100";
        }
        else
        {
          //share code
          url = $"{RaltaBex.ElvaDexServer}/api/v1/images/{shareCode}/{SeriesInstanceUid}/thumbnail/shareCode?height=100&width=100";
        }

       var imageData =  await RaltaBex.DownloadImageAsync(url, shareCode);

       // The factory builds a new MemoryStream over the same byte array each time the source is
       // read, so the image can be loaded more than once.
       thumbnail = ImageSource.FromStream(() => new System.IO.MemoryStream(imageData));
          
       // Thumbnail has no setter, so this is its only change notice.
       OnPropertyChanged(nameof(Thumbnail));
      }
      catch (Exception)
      {
      }

      // Reached after a download or after a swallowed exception. In the second case the thumbnail
      // stays null, so the next call downloads again.
      return null;
    }
  }
}
