/*
 * Adds no members to SharedFunctionalGroupsSequenceTag; it only gives per-frame entries their own
 * type.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public class PerFrameFunctionalGroupsSequenceTag : SharedFunctionalGroupsSequenceTag
    {
    }
}
