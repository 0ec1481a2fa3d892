/*
 * Keeps labelled start and end numbers in a Mapping table of the local sync store, and sends every
 * query as SQL text through App.DataContext.Client.SyncContext.Store.ExecuteSql. Labels are
 * written into the SQL only after EscapeSql has processed them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fennorix.Model.DataObjects;

namespace Fennorix
{
    public class MappingManager
    {
        public static Task AddMapping(string label, int start, int end)
        {
            // A new GUID string becomes the row id. The label is quoted and start and end are
            // written as bare integers, so the values must follow the table's column order.
            return App.DataContext.Client.SyncContext.Store.ExecuteSql<Mapping>(String.Format("INSERT INTO Mapping VALUES ('{0}', '{1}', {2}, {3})", Guid.NewGuid().ToString(), EscapeSql(label), start, end));
        }

        public async static Task<bool> DeleteMapping(string label)
        {
            // The select runs before the delete, so its count tells whether any row existed.
            // Matching uses LOWER(Label) against the argument as given, so an argument with
            // upper-case letters finds no rows.
            var mapping = await App.DataContext.Client.SyncContext.Store.ExecuteSql<Mapping>(String.Format("SELECT * FROM Mapping WHERE LOWER(Label) = '{0}'", EscapeSql(label)));
            await App.DataContext.Client.SyncContext.Store.ExecuteSql<Mapping>(String.Format("DELETE FROM Mapping WHERE LOWER(Label) = '{0}'", EscapeSql(label)));

            if (mapping.Count > 0)
            {
                return true;
            }

            return false;
        }

        public static Task DeleteAllMappings()
        {
            // VACUUM runs right after the delete to rebuild the database file.
            return App.DataContext.Client.SyncContext.Store.ExecuteSql<Mapping>("DELETE FROM Mapping; VACUUM");
        }

        public static Task<List<Mapping>> GetMappings()
        {
            return App.DataContext.Client.SyncContext.Store.ExecuteSql<Mapping>("SELECT * FROM Mapping");
        }

        private static string EscapeSql(string value)
        {
            // Each single quote is doubled so it stays inside the SQL string literal, e.g. a'b
            // becomes a''b. A null label stays null.
            return value == null ? null : value.Replace("'", "''");
        }
    }

}
