/*
 * Per-frame variant that adds nothing to SharedFunctionalGroupsSequenceTag beyond its own type.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public class PerFrameFunctionalGroupsSequenceTag : SharedFunctionalGroupsSequenceTag
    {
        public PerFrameFunctionalGroupsSequenceTag()
        {
        }
    }
}
