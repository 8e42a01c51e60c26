/*
 * Marker class holding two string constants naming Fody and its PropertyChanged add-in.
 */
namespace ElvaDex.Mobile.Patient_Fody
{
    internal class ProcessedByFody
    {
        internal const string FodyVersion        = "6.1.1.0";
        internal const string PropertyChanged    = "3.2.8.0";
    }
}
