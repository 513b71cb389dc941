/*
 * Names the five calendar view modes, from a single day through a to-do view.
 */
namespace SalesAssistant.Core;

public enum CalendarMode { Day, Week, Month, Recent30Days, ToDo }
