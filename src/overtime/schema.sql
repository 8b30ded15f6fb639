-- The overtime program's database (SQLite), created where OtContext looks for it when the file is missing.
-- Tables and columns follow the entity classes: table = DbSet name, column = property name.
CREATE TABLE Soshiki (
  sono INTEGER NOT NULL PRIMARY KEY,
  kid TEXT, knm TEXT, jid TEXT, jnm TEXT, bid TEXT, bnm TEXT,
  htrd_hhmm TEXT, strd_hhmm TEXT, bunkyu TEXT, ferry TEXT, kisanbi TEXT);
CREATE TABLE Untensya (
  Uid TEXT NOT NULL PRIMARY KEY, Unm TEXT, Sono TEXT);
CREATE TABLE Kinmu (
  kno INTEGER NOT NULL PRIMARY KEY,
  Uid TEXT, hi TEXT NOT NULL, yyyymm TEXT, hino INTEGER NOT NULL,
  sthhmm TEXT, edhhmm TEXT, kkhhmm TEXT, synkyuuhhmm TEXT, trhhmm TEXT, kyuflg TEXT,
  jgaihhmm TEXT, hnaizanhhmm TEXT, rdhhmm TEXT, syrdhhmm TEXT, kjrdhhmm TEXT, kshhmm TEXT,
  bunk1 TEXT, bunk2 TEXT, feri1 TEXT, feri2 TEXT);
CREATE TABLE Kinmugoukei (
  kgno INTEGER NOT NULL PRIMARY KEY,
  Uid TEXT, yyyymm TEXT,
  kkhhmm TEXT, synkyuuhhmm TEXT, trhhmm TEXT, kyuflg TEXT,
  jgaihhmm TEXT, hnaizanhhmm TEXT, rdhhmm TEXT, syrdhhmm TEXT, kjrdhhmm TEXT, kshhmm TEXT,
  bunk1 TEXT, bunk2 TEXT, feri1 TEXT, feri2 TEXT);
CREATE VIEW Vuntensya AS
  SELECT u.Uid, u.Unm, u.Sono, s.kid, s.knm, s.jid, s.jnm, s.bid, s.bnm,
         s.htrd_hhmm, s.strd_hhmm, s.bunkyu, s.ferry, s.kisanbi
  FROM Untensya u JOIN Soshiki s ON s.sono = u.Sono;
CREATE VIEW Vkinmugoukei AS
  SELECT g.kgno, g.Uid, g.yyyymm, g.kkhhmm, g.synkyuuhhmm, g.trhhmm, g.kyuflg, g.jgaihhmm,
         g.hnaizanhhmm, g.rdhhmm, g.syrdhhmm, g.kjrdhhmm, g.kshhmm, g.bunk1, g.bunk2, g.feri1, g.feri2,
         u.Unm, u.Sono, s.kid, s.knm, s.jid, s.jnm, s.bid, s.bnm,
         s.htrd_hhmm, s.strd_hhmm, s.bunkyu, s.ferry, s.kisanbi
  FROM Kinmugoukei g JOIN Untensya u ON u.Uid = g.Uid JOIN Soshiki s ON s.sono = u.Sono;
