namespace UI
{
    /// <summary>
    /// A control on a tab page that is told when its page is shown or hidden.
    /// </summary>
    public interface ITabNotify
    {
        void Activate();
        void Deactivate();
    }
}
