/*
 * The actions a calendar appointment tap or long press can trigger.
 */
namespace Listview
{
    public partial class LScript
    {
        public enum enumAppointmentActions
        {
            None,
            ShowRecord,
            ShowSummary
        }
    }
}
