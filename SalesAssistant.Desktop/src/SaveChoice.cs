/*
 * Holds the three possible answers: save, discard or cancel.
 */
namespace SalesAssistant.Desktop;

public enum SaveChoice
{
	Save,
	Discard,
	Cancel
}
