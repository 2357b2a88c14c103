// Stand-in for DevExpress XPO, which no registry here serves: a unit of work that keeps the
// persistent objects created in it in memory and answers each query over them with LINQ.
// Only the members that IposServices calls are here.
using System.Linq.Expressions;

namespace DevExpress.Xpo
{
    public class Session
    {
        private readonly List<object> objects = new();

        internal void Add(object persistentObject) => objects.Add(persistentObject);

        public IQueryable<T> Query<T>() => objects.OfType<T>().AsQueryable();
    }

    public class UnitOfWork : Session { }

    /// <summary>Base of the persistent classes: an object created with a session belongs to it.</summary>
    public abstract class XPLiteObject
    {
        protected XPLiteObject(Session session) => session.Add(this);
    }

    public static class XPQueryExtensions
    {
        public static Task<T?> FirstOrDefaultAsync<T>(this IQueryable<T> query, Expression<Func<T, bool>> predicate)
            => Task.FromResult(query.FirstOrDefault(predicate));

        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> query) => Task.FromResult(query.ToList());
    }
}
