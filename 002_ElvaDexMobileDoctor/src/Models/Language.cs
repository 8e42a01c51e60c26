/*
 * Bindable language entry for a selectable list. Each setter ignores values that are ordinally
 * equal to the current one and otherwise raises PropertyChanged, so bound views update only on a
 * real change.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class Language : INotifyPropertyChanged
    {
        bool selected;
        string name;
        string description;
        string cultureName;
        public string Name
        {
            get => name; set
            {
                if (string.Equals(name, value, StringComparison.Ordinal))
                    return;

                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
        public string Description
        {
            get => description; set
            {
                if (string.Equals(description, value, StringComparison.Ordinal))
                    return;

                description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
        public string CultureName
        {
            get => cultureName; set
            {
                if (string.Equals(cultureName, value, StringComparison.Ordinal))
                    return;

                cultureName = value;
                OnPropertyChanged(nameof(CultureName));
            }
        }

        /// <summary>
        /// Setting Selected also raises a notification for SelectedText. That property is computed
        /// from selected and has no setter, so without this it would never refresh.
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
        /// Returns a fixed one-character string while selected and an empty string otherwise.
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
        /// Every caller passes an explicit name. CallerMemberName fills the name only when a caller
        /// leaves it out.
        /// </summary>
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
