-- Sample source installation: the log database (logdb.mdb), records on two days @DAY1@ and @DAY2@.
CREATE TABLE logrecords (id INTEGER, ticks DATETIME, eventid VARCHAR(16), logpara TEXT);
INSERT INTO logrecords VALUES (1, '@DAY1@ 08:00:00', '101', 'administrator^|^192.0.2.1'),
  (2, '@DAY1@ 08:00:00', '205', 'PDU "A"^|^Outlet 1^|^On'), (3, '@DAY1@ 17:30:12', '310', 'temp^high'),
  (5, '@DAY2@ 07:45:00', '101', NULL), (6, '@DAY2@ 23:59:59', '102', 'operator');
