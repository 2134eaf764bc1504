/*
 * Empty placeholder class; its only member is a constructor that does nothing.
 */
namespace DorleRaPLib.Forms.MutationExtractor.tmp
{
    class MutationClassification
    {
        public MutationClassification() {
        }
    }
}
