/*
 * Enumerates two entry kinds: Server as 0 and Client as 1.
 */
namespace Alnotor.Infrastructure
{
    public enum CheckEntry
    {
        Server = 0,
        Client = 1,
    }
}
