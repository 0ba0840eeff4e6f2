/*
 * Lists field data types, with None meaning no type.
 */
using System;

namespace AldeLin.Model.Configuration
{
    public enum FieldType { Text, Code, Integer, Decimal, Date, Boolean, Blob, Option, DateTime, Time, None }
}
