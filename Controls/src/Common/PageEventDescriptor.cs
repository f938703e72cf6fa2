/*
 * Describes a page event and the action it triggers, parsed from strings into enums. A name that
 * doesn't parse leaves its field at the enum's default, the value 0. The second constructor also
 * stores XML test conditions, which stay null with the first.
 */
using System;

using XmlLib;

namespace Common
{
    public class PageEventDescriptor
    {
        public PageEventsEnum PageEvent;
        public PageEventActionsEnum EventAction;
        public XmlNode.NodeList TestConditions = null;
        public PageEventDescriptor(string eventName, string action)
        {
            PageEventsEnum page_event;
            PageEventActionsEnum event_action;
            // Enum.TryParse here is case-sensitive and also accepts numeric strings.
            if (Enum.TryParse(eventName, out page_event))
                this.PageEvent = page_event;
            if (Enum.TryParse(action, out event_action))
                this.EventAction = event_action;
        }
        public PageEventDescriptor(string eventName, string action, XmlNode.NodeList testConditions)
        {
            PageEventsEnum page_event;
            PageEventActionsEnum event_action;
            if (Enum.TryParse(eventName, out page_event))
                this.PageEvent = page_event;
            if (Enum.TryParse(action, out event_action))
                this.EventAction = event_action;
            this.TestConditions = testConditions;
        }
    }
}
