/*
 * Tag carrying one data declaration, fixed at construction, so each tagged text range maps back to
 * it.
 */
using ActiproSoftware.Text.Tagging;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{

    public class PersDataTag : ITag
    {
        public PersDataTag(RapidDomDataDeclaration dd)
        {
            this.DataDeclaration = dd;
        }

        public RapidDomDataDeclaration DataDeclaration { get; private set; }
    }
}
