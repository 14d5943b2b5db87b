/*
 * Marks a class as a database migrator tied to a package key.
 */
using System;

namespace IxlaNo.Data
{
  [AttributeUsage(AttributeTargets.Class)]
  public class DatabaseMigratorAttribute : Attribute
  {
    public string PackageKey { get; set; }
  }
}
