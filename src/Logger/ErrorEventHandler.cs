/*
 * Callback signature for error notifications that carry an ErrorEventArgs payload.
 */
namespace ForeignMigratorCore.Logger
{
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs args);
}
