using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace overtime {
  /// <summary>
  /// Creates the database from the shipped schema (schema.sql) where OtContext looks for it, when the
  /// file is missing. Where the folder cannot be made or written, nothing is created and OtContext
  /// goes on to its own fallback.
  /// </summary>
  static class OtSchema {
    internal static string Ensure(string dbPath) {
      if (File.Exists(dbPath)) return dbPath;
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
        using (var ddl = new StreamReader(typeof(OtSchema).Assembly.GetManifestResourceStream("overtime.schema.sql")))
        using (var con = new SqliteConnection("Data Source=" + dbPath)) {
          con.Open();
          using (var cmd = con.CreateCommand()) {
            cmd.CommandText = ddl.ReadToEnd();
            cmd.ExecuteNonQuery();
          }
        }
      } catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is SqliteException) {
        // 作成できない場所: OtContext falls back to the working folder.
      }
      return dbPath;
    }
  }
}
