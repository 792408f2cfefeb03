/*
 * Decides whether an exception means the template database could not be reached by walking the
 * InnerException chain. A TimeoutException at any depth gives true, and the first SqlException
 * found settles the answer by its error numbers.
 */
using System;
using System.Data.SqlClient;

namespace Talsanix.WebErp.Core.BI2.Data
{
    public static class GlobalTemplateCenterAvailability
    {
        private static readonly int[] UnavailableSqlNumbers =
        {
            -2, 2, 20, 53, 64, 121, 258, 233, 4060,
            10053, 10054, 10060, 11001, 18456
        };
        public static bool IsUnavailable(Exception exception)
        {
            for (Exception current = exception; current != null;
                 current = current.InnerException)
            {
                if (current is TimeoutException) return true;
                SqlException sqlException = current as SqlException;
                if (sqlException != null)
                {
                    foreach (SqlError error in sqlException.Errors)
                    {
                        if (Array.IndexOf(UnavailableSqlNumbers,
                                error.Number) >= 0)
                        {
                            return true;
                        }
                    }
                    // Only the outermost SqlException is checked, so a matching number on a deeper
                    // inner exception is never reached.
                    return false;
                }
            }
            return false;
        }
    }
}
