using Cache;

namespace Recview
{
    /// <summary>
    /// What opened a form (a list tab, a related list, a QBE edit): it is told when the form saves
    /// its record, drops a new one, or wants the list redrawn.
    /// </summary>
    public interface IRecviewParent
    {
        Record GetRecord();
        void RecordChanged(Record rec);
        void RemoveRecord(Record rec);
        void RefreshTable(Record rec);
    }
}
