/*
 * Turns a '*' wildcard pattern into a SQL LIKE pattern using '%'.
 */
using System;

namespace IxlaNo.Data
{
    public class SqlRegExConverter
    {
        public string GetSqlRegEx(string origin)
        {
            return origin.Replace('*', '%');
        }
    }
}
