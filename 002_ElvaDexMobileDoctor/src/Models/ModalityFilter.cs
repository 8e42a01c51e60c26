/*
 * Bindable, selectable filter entry that pairs a modality code with its full name. The constructor
 * assigns both values through the notifying setters; no handler can be attached yet at that point,
 * so no events fire.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class ModalityFilter : INotifyPropertyChanged
    {
        public ModalityFilter(string modality, string fullName)
        {
            this.Modality = modality;
            this.FullName = fullName;
        }

        bool selected;
        string modality;
        string fullName;

        public string Modality
        {
            get => modality;
            set
            {
                if (string.Equals(modality, value, StringComparison.Ordinal))
                    return;

                modality = value;
                OnPropertyChanged(nameof(Modality));
            }
        }
        public string FullName
        {
            get => fullName; set
            {
                if (string.Equals(fullName, value, StringComparison.Ordinal))
                    return;

                fullName = value;
                OnPropertyChanged(nameof(FullName));
            }
        }
        /// <summary>
        /// Selecting also announces SelectedText. That property is derived from selected and has no
        /// setter that could raise its own notification.
        /// </summary>
        public bool Selected
        {
            get => selected;
            set
            {
                if (selected == value)
                    return;

                selected = value;
                OnPropertyChanged(nameof(SelectedText));
                OnPropertyChanged(nameof(Selected));
            }
        }
        /// <summary>
        /// Returns a fixed one-character string when selected and an empty string otherwise.
        /// </summary>
        public string SelectedText
        {
            get
            {
                if (selected)
                {
                    return "\uF00C";
                }

                return "";
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name. All callers pass the name with nameof.
        /// </summary>
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
