/*
 * Adds a create-or-update operation to the read-only service contract.
 */
namespace IposServices.Interfaces
{
    public interface ICruService<TDto, TKey, TFilter> : IReadOnlyService<TDto, TKey, TFilter>
    {
        Task<TDto> CreateUpdateAsync(TDto input);
    }
}
