/*
 * Gives each QUIK service interface access to its QuikService.
 */
namespace QuikSharp
{
    public interface IQuikService
    {
        QuikService QuikService { get; }
    }
}
