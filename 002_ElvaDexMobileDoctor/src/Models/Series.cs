/*
 * Change-notifying model for one image series within a study. Each setter returns early when the
 * new value equals the old one and otherwise raises PropertyChanged with its own name. Thumbnail
 * has no setter. GetImage fills it on first success by downloading the image bytes through
 * RaltaBex, then raises Thumbnail's change event so bound views refresh. Later calls return the
 * stored image without downloading again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;

namespace ElvaDex.Mobile.Doctor.Models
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
        private List<Sop> sops;
        private int numberOfFrames;

        public Guid GUID {
            get => guid;

            set {
                if (guid == value)
                    return;

                guid = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Binds to the JSON key "studyGuid"; properties without JsonProperty use Newtonsoft's
        /// default name matching.
        /// </summary>
        [JsonProperty("studyGuid")]
        public Guid StudyGUID {
            get => studyGuid;

            set {
                if (studyGuid == value)
                    return;

                studyGuid = value;
                OnPropertyChanged();
            }
        }

        public Study Study {

            get => study;

            set {
                // Study does not override Equals, so this is a reference check: assigning a
                // different Study object with identical data still raises the event.
                if (Equals(study, value))
                    return;

                study = value;
                OnPropertyChanged();
            }
        }

        public string SeriesInstanceUid {
            get => seriesInstanceUid;

            set {
                // Ordinal comparison is case-sensitive, so changing "ct" to "CT" counts as a
                // change and notifies.
                if (string.Equals(seriesInstanceUid, value, StringComparison.Ordinal))
                    return;

                seriesInstanceUid = value;
                OnPropertyChanged();
            }
        }

        public string Modality {
            get => modality;

            set {
                if (string.Equals(modality, value, StringComparison.Ordinal))
                    return;

                modality = value;
                OnPropertyChanged();
            }
        }

        public string SeriesNumber {
            get => seriesNumber;

            set {
                if (string.Equals(seriesNumber, value, StringComparison.Ordinal))
                    return;

                seriesNumber = value;
                OnPropertyChanged();
            }
        }

        public string SeriesDescription {
            get => seriesDescription;

            set {
                if (string.Equals(seriesDescription, value, StringComparison.Ordinal))
                    return;

                seriesDescription = value;
                OnPropertyChanged();
            }
        }

        public int NumberOfSeriesRelatedInstances {
            get => numberOfSeriesRelatedInstances;

            set {
                if (numberOfSeriesRelatedInstances == value)
                    return;

                numberOfSeriesRelatedInstances = value;
                OnPropertyChanged();
            }
        }

        public DateTime LastImageReceived {
            get => lastImageReceived;

            set {
                if (DateTime.Equals(lastImageReceived, value))
                    return;

                lastImageReceived = value;
                OnPropertyChanged();
            }
        }

        public List<Sop> Sops {

            get => sops;

            set {
                // A reference check on the list, so adding or removing items in the current list
                // raises no event; only assigning another list does.
                if (Equals(Sops, value))
                    return;

                sops = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read-only. It stays null until GetImage succeeds, and the notification raised there is
        /// what tells bindings to read it again.
        /// </summary>
        public ImageSource Thumbnail {
            get {
                if (thumbnail != null)
                    return thumbnail;
                
                return null;
            }
        }

        [JsonProperty("numberOfFrames")]
        public int NumberOfFrames {
            get => numberOfFrames;

            set {
                if (numberOfFrames == value)
                    return;

                numberOfFrames = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name when a setter calls
        /// this without an argument.
        /// </summary>
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns the thumbnail, downloading it only on the first successful call.
        /// </summary>
        public async Task<ImageSource> GetImage(string shareCode = "")
        {
            try
            {
                if (thumbnail != null)
                    return thumbnail;

                var uri = string.Empty;
                // A blank or whitespace share code selects the study route, which reads
                // Study.StudyInstanceUid, so Study must be set there. Otherwise the share-code
                // route is used and the share code is also passed to the download.
                if (string.IsNullOrWhiteSpace(shareCode))
                    uri = RaltaBex.ElvaDexServer.Url + $"/api/v1/images/{Study.StudyInstanceUid}/{SeriesInstanceUid}/thumbnail?height=100&width=100";

                else
                    uri = RaltaBex.ElvaDexServer.Url +
                          $"/api/v1/images/{shareCode}/{SeriesInstanceUid}/thumbnail/shareCode?height=100&width=100";

                var content = await RaltaBex.DownloadImageAsync(uri, shareCode);

                // The factory creates a new MemoryStream over the same byte array each time it is
                // invoked, so the image source can be read more than once.
                var image = ImageSource.FromStream(() => new MemoryStream(content));

                thumbnail = image;

                OnPropertyChanged(nameof(Thumbnail));

            }
            catch (Exception)
            {
            }
                       
            // Any exception is swallowed, leaving thumbnail unchanged. A first failed call
            // therefore returns null, and the next call tries the download again.
            return thumbnail;
        }
    }
}
