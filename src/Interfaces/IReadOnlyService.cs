/*
 * Contract for reading one DTO by key or a list by filter.
 */
namespace IposServices.Interfaces
{
    public interface IReadOnlyService<TDto, TKey, TFilter>
    {
        Task<TDto> GetAsync(TKey id);

        Task<List<TDto>> GetListAsync(TFilter filter);
    }
}
