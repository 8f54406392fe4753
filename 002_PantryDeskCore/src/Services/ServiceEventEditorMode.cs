/*
 * Tells the service event editor whether to create a new event or edit an existing one.
 */
namespace PantryDeskCore.Services;

public enum ServiceEventEditorMode
{
    Create,
    Edit
}
