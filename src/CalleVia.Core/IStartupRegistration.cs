/*
 * Switches startup registration on or off synchronously through a single boolean call.
 */
namespace CalleVia.Core;

public interface IStartupRegistration
{
    void SetEnabled(bool enabled);
}
