/*
 * Opens the SQLite database through EF Core. The constructor fixes DbPath once, and OnConfiguring
 * passes it to UseSqlite. The path starts under OT_COMMON_DIR, or under the common application
 * data folder when that variable is unset. If that file is absent, an error box is shown and the
 * context falls back to the current directory.
 */
namespace overtime
{
    using Microsoft.EntityFrameworkCore;
    using System.IO;
    using System.Reflection.PortableExecutable;
    using System;
    using System.Windows.Forms;

    //DBコンテキスト
    class OtContext : DbContext
    {
        public DbSet<Untensya> Untensya { get; set; }
        public DbSet<Soshiki> Soshiki { get; set; }
        public DbSet<Kinmu> Kinmu { get; set; }
        public DbSet<Kinmugoukei> Kinmugoukei { get; set; }
        public DbSet<Vuntensya> Vuntensya { get; set; }
        public DbSet<Vkinmugoukei> Vkinmugoukei { get; set; }

        public string DbPath { get; }

        public OtContext()
        {
            //DBパスを決める
            string parentFolderPath = Directory.GetCurrentDirectory();  //カレントディレクトリ

            string commonpath = Environment.GetEnvironmentVariable("OT_COMMON_DIR") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);//共用
            //C:\ProgramData

            string altefenPath = Path.Combine(commonpath, "altefen");
            // The existence check below tests whatever path OtSchema.Ensure returns.
            DbPath = OtSchema.Ensure(Path.Combine(altefenPath, "ot.sqlite3"));

            if (!File.Exists(DbPath))
            {
                // The dialog blocks the constructor until it is dismissed.
                MessageBox.Show("DBに接続できません", "セットアップして下さい", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The fallback path is not checked again.
                DbPath = OtSchema.Ensure(Path.Combine(parentFolderPath, "ot.sqlite3"));
            }

        }

        /// <summary>
        /// EF Core calls this when it needs options, so it uses the DbPath already chosen in the
        /// constructor.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite($"Data Source={DbPath}");

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
        }
    }
}
