/*
 * Names which top-level shell opens next, or Exit to quit.
 */
namespace PantryDeskCore.Application;

public enum MainShell
{
    Exit,
    EntryAdmin,
    Deck
}
