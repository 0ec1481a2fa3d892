/*
 * Contract that runs raw SQL strings, returning a count, a single string, or rows as reference
 * type T.
 */
using System.Collections.Generic;

namespace Fennorix
{
    public interface ISQLiteServices
    {
        void Init();

        int Count(string sql);

        string GetString(string sql);

        IEnumerable<T> ExecuteSql<T>(string sql) where T : class;
    }
}
