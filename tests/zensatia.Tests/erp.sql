-- Test entity database (Subiekt GT) for the ADODB and InsERT stand-ins, as SQLite.
-- File: <server folder>/<entity>.sqlite, e.g. <dir>/TESTOWY.sqlite, with server = <dir>, entity = TESTOWY.
-- Only the tables and columns the program's queries read. Dates are TEXT 'yyyyMMdd HH:mm:ss'
-- (the form of the program's literals); those relative to today are computed at load time with
-- strftime(..., 'now', 'localtime', '±N days'), so the script works on any day.
-- Operators (name "Nazwisko Imie" as given to Sfera / plain password in uz_Haslo):
--   "Szef" / "" and "Kowalski Jan" / "tajne".
-- Entity (pd__Podmiot, the stand-in's table for the entity's own data): NIP 1234563218, PLUS on.
-- Invoices (dok_Id): 1, 2, 8, 9 due tomorrow (reminder); 5 due tomorrow but already marked A_Przypomnienie;
--   3 overdue 10 days, unmarked, two installments (Monit 1); 6 overdue 5 days, contractor 3 has no
--   e-mail (Monit 1, skipped at send); 4 overdue 30 days, A_Monit1 14 days ago (Monit 2);
--   7 overdue but paid (remaining 0, never listed).

CREATE TABLE pd__Podmiot (pd_Id INT PRIMARY KEY, pd_Nazwa TEXT, pd_NIP TEXT, pd_Plus INT);
CREATE TABLE pd_Uzytkownik (uz_Id INT PRIMARY KEY, uz_Identyfikator TEXT, uz_Nazwisko TEXT, uz_Imie TEXT, uz_Haslo TEXT);
CREATE TABLE kh__Kontrahent (kh_Id INT PRIMARY KEY, kh_Symbol TEXT, kh_EMail TEXT);
CREATE TABLE adr__Ewid (adr_Id INT PRIMARY KEY, adr_IdObiektu INT, adr_TypAdresu INT, adr_Nazwa TEXT, adr_NIP TEXT);
CREATE TABLE dok__Dokument (dok_Id INT PRIMARY KEY, dok_Typ INT, dok_Podtyp INT, dok_NrPelny TEXT, dok_DataWyst TEXT, dok_Status INT);
CREATE TABLE nz__Finanse (nzf_Id INT PRIMARY KEY, nzf_Typ INT, nzf_TypObiektu INT, nzf_Podtyp INT, nzf_IdDokumentAuto INT,
  nzf_IdObiektu INT, nzf_TerminPlatnosci TEXT, nzf_WartoscWaluta REAL, nzf_IdWaluty TEXT, nzf_Korekta INT);
CREATE TABLE pw_Pole (pwp_Id INTEGER PRIMARY KEY, pwp_TypObiektu INT, pwp_Nazwa TEXT, pwp_Pole TEXT, pwp_Typ INT);
CREATE TABLE pw_Dane (pwd_Id INTEGER PRIMARY KEY, pwd_TypObiektu INT, pwd_IdObiektu INT, pwd_Data01 TEXT, pwd_Data02 TEXT, pwd_Data03 TEXT);
CREATE TABLE wy_Wzorzec (wzw_Id INT PRIMARY KEY, wzw_Nazwa TEXT, wzw_Typ INT, wzw_Widoczny INT, wzw_TypPliku INT);

INSERT INTO pd__Podmiot VALUES (1, 'Firma Testowa Sp. z o.o.', '1234563218', 1);
INSERT INTO pd_Uzytkownik VALUES (1, 'SZEF', 'Szef', '', ''), (2, 'JK', 'Kowalski', 'Jan', 'tajne');

INSERT INTO kh__Kontrahent VALUES (1, 'ALFA', 'alfa@example.com'), (2, 'BETA', 'beta@example.com'), (3, 'GAMMA', NULL);
INSERT INTO adr__Ewid VALUES (1, 1, 1, 'Alfa Sp. z o.o.', '1111111111'), (2, 2, 1, 'Beta S.A.', '2222222222'),
  (3, 3, 1, 'Gamma s.c.', '3333333333');

-- FS (subtype 0, object type -2); invoice 2 is FSD (subtype 1, object type -32).
INSERT INTO dok__Dokument VALUES
  (1, 2, 0, 'FS 1/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-13 days'), 0),
  (2, 2, 1, 'FSD 2/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-13 days'), 0),
  (3, 2, 0, 'FS 3/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-24 days'), 0),
  (4, 2, 0, 'FS 4/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-44 days'), 0),
  (5, 2, 0, 'FS 5/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-13 days'), 0),
  (6, 2, 0, 'FS 6/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-19 days'), 0),
  (7, 2, 0, 'FS 7/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-24 days'), 0),
  (8, 2, 0, 'FS 8/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-13 days'), 0),
  (9, 2, 0, 'FS 9/TEST', strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-13 days'), 0);

-- Receivables: nzf_Typ 39, object type 1, subtype 1; nzf_WartoscWaluta is the amount still due.
INSERT INTO nz__Finanse VALUES
  (1, 39, 1, 1, 1, 1, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '+1 day'), 1230.00, 'PLN', 0),
  (2, 39, 1, 1, 2, 2, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '+1 day'), 99.99, 'PLN', 0),
  (3, 39, 1, 1, 3, 1, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-10 days'), 500.00, 'PLN', 0),
  (4, 39, 1, 1, 3, 1, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-10 days'), 500.00, 'PLN', 0),
  (5, 39, 1, 1, 4, 2, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-30 days'), 2000.00, 'EUR', 0),
  (6, 39, 1, 1, 5, 1, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '+1 day'), 10.00, 'PLN', 0),
  (7, 39, 1, 1, 6, 3, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-5 days'), 300.00, 'PLN', 0),
  (8, 39, 1, 1, 7, 1, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '-10 days'), 0, 'PLN', 0),
  (9, 39, 1, 1, 8, 1, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '+1 day'), 40.00, 'PLN', 0),
  (10, 39, 1, 1, 9, 1, strftime('%Y%m%d 00:00:00', 'now', 'localtime', '+1 day'), 50.00, 'PLN', 0);

-- Custom fields of type Data (1) on all four sales-invoice object types.
INSERT INTO pw_Pole (pwp_TypObiektu, pwp_Nazwa, pwp_Pole, pwp_Typ)
  WITH t(typ) AS (VALUES (-2), (-32), (-33), (-34)),
       p(nazwa, pole) AS (VALUES ('A_Przypomnienie', 'pwd_Data01'), ('A_Monit1', 'pwd_Data02'), ('A_Monit2', 'pwd_Data03'))
  SELECT typ, nazwa, pole, 1 FROM t, p;

INSERT INTO pw_Dane (pwd_TypObiektu, pwd_IdObiektu, pwd_Data01, pwd_Data02, pwd_Data03) VALUES
  (-2, 5, strftime('%Y%m%d 08:00:00', 'now', 'localtime', '-1 day'), NULL, NULL),
  (-2, 4, NULL, strftime('%Y%m%d 08:00:00', 'now', 'localtime', '-14 days'), NULL);

INSERT INTO wy_Wzorzec VALUES (1, 'Faktura z logo', 101, 1, 0), (2, 'Ukryty', 101, 0, 0);
