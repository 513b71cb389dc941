/*
 * Records a contact choice: an existing contact id or a create-new flag.
 */
namespace SalesAssistant.Desktop;

public sealed record ContactPick(string ContactId = "", bool CreateNew = false);
