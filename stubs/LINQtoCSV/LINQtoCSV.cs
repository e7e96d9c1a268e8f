// Stand-in for the LINQtoCSV package, which NuGet does not serve here: only the members that
// CyvaRo calls, handing the CSV reading and writing on to CsvHelper.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration;

namespace LINQtoCSV
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CsvColumnAttribute : Attribute
    {
        public int FieldIndex { get; set; }
    }

    public class CsvFileDescription
    {
        public bool FirstLineHasColumnNames { get; set; }
    }

    public class CsvContext
    {
        // The rows are read whole, so the file is closed again before a caller writes to it.
        public IEnumerable<T> Read<T>(string fileName, CsvFileDescription fileDescription)
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = fileDescription.FirstLineHasColumnNames };
            using (var csv = new CsvReader(new StreamReader(fileName), config))
            {
                csv.Context.RegisterClassMap(ColumnMap<T>());
                return csv.GetRecords<T>().ToList();
            }
        }

        // The column-name line is written first.
        public void Write<T>(IEnumerable<T> values, string fileName)
        {
            using (var csv = new CsvWriter(new StreamWriter(fileName), CultureInfo.InvariantCulture))
            {
                csv.Context.RegisterClassMap(ColumnMap<T>());
                csv.WriteRecords(values);
            }
        }

        // The columns stand in FieldIndex order.
        private static ClassMap ColumnMap<T>()
        {
            var map = new DefaultClassMap<T>();
            foreach (var property in typeof(T).GetProperties())
            {
                var column = property.GetCustomAttribute<CsvColumnAttribute>();
                if (column != null)
                    map.Map(typeof(T), property).Index(column.FieldIndex - 1);
            }
            return map;
        }
    }
}
