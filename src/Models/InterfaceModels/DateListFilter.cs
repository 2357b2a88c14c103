/*
 * Filter type with no fields; the callers shown pass a new one.
 */
namespace IposServices.Models.InterfaceModels
{
    public class DateListFilter { }
}
