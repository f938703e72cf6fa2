namespace Common
{
    /// <summary>
    /// The page events an ONPAGEEVENT element names. None is what an unknown name parses to, so it
    /// never matches a raised event.
    /// </summary>
    public enum PageEventsEnum
    {
        None,
        PageLoaded,
        PageActivated,
        EditModeActivated,
        EditModeDeactivated
    }

    /// <summary>
    /// What an ONPAGEEVENT element does to its control when the event is raised. None is what an
    /// unknown name parses to.
    /// </summary>
    public enum PageEventActionsEnum
    {
        None,
        Enable,
        Disable,
        Show,
        Hide
    }

    /// <summary>
    /// Marks a script object that reacts to page events.
    /// </summary>
    public interface IPageEventSubscriber
    {
    }
}
