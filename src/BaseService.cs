/*
 * Holds the unit of work a derived service is built with, for its queries.
 */
using DevExpress.Xpo;

namespace IposServices.Services
{
    public abstract class BaseService
    {
        protected readonly UnitOfWork unitOfWork;

        protected BaseService(UnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }
    }
}
