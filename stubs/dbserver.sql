-- Data of the database stand-in (stubs/dbserver.py), loaded into an in-memory SQLite database.
-- Before the first "-- event N" line: the tables and their rows, run once at start.
-- Each "-- event N" section is the body of dbo.str_WellabexReceiver for @ieventid N: its
-- statements run in order with the call's parameters bound by name (@i<key>; a key the call does
-- not send is NULL), and each SELECT gives one result set.
-- fail_cause: 1001 no such patient, 2001 the slot is taken, 2002 the slot is not open,
-- 3001 no such booking.

CREATE TABLE WellabexSetting (hospitals_id TEXT);
INSERT INTO WellabexSetting VALUES ('H0427');

CREATE TABLE patients (patno TEXT PRIMARY KEY, patname TEXT, telephone TEXT);
INSERT INTO patients VALUES
    ('1001', '홍길동', '010-1111-2222'),
    ('1002', '김영희', '010-3333-4444'),
    ('1003', '홍길동', '010-5555-6666');

CREATE TABLE schedule (meddate TEXT, weekday TEXT, time TEXT, offreason TEXT);
INSERT INTO schedule VALUES
    ('2026-12-14', '월', '09:00', ''),
    ('2026-12-14', '월', '10:00', ''),
    ('2026-12-14', '월', '11:00', ''),
    ('2026-12-15', '화', '09:00', ''),
    ('2026-12-15', '화', '10:00', ''),
    ('2026-12-16', '수', '09:00', '휴진');

CREATE TABLE bookings (ModifyKey INTEGER PRIMARY KEY AUTOINCREMENT, patno TEXT, telephone TEXT,
                       meddate TEXT, time TEXT, Memo TEXT);
INSERT INTO bookings (patno, telephone, meddate, time, Memo) VALUES
    ('1002', '010-3333-4444', '2026-12-14', '09:00', '스케일링');

CREATE VIEW free_slots AS
    SELECT * FROM schedule s WHERE offreason = ''
       AND NOT EXISTS (SELECT 1 FROM bookings b WHERE b.meddate = s.meddate AND b.time = s.time);

CREATE VIEW booking_list AS
    SELECT b.patno, b.telephone, b.meddate, s.weekday, b.time, b.Memo, b.ModifyKey
      FROM bookings b LEFT JOIN schedule s ON s.meddate = b.meddate AND s.time = b.time;

-- event 1
SELECT CASE WHEN COUNT(*) > 0 THEN 'true' ELSE 'false' END AS result,
       CASE WHEN COUNT(*) > 0 THEN '' ELSE '1001' END AS fail_cause
  FROM patients WHERE patname = @ipatname AND telephone = @itelephone;
SELECT patname, patno FROM patients WHERE patname = @ipatname AND telephone = @itelephone;

-- event 2
SELECT CASE WHEN COUNT(*) > 0 THEN 'true' ELSE 'false' END AS result,
       CASE WHEN COUNT(*) > 0 THEN '' ELSE '1001' END AS fail_cause
  FROM patients WHERE (@ipatname IS NULL OR patname = @ipatname) AND (@ipatno IS NULL OR patno = @ipatno)
   AND (@itelephone IS NULL OR telephone = @itelephone);
SELECT patname, patno FROM patients
 WHERE (@ipatname IS NULL OR patname = @ipatname) AND (@ipatno IS NULL OR patno = @ipatno)
   AND (@itelephone IS NULL OR telephone = @itelephone)
 ORDER BY patno;

-- event 3
SELECT CASE WHEN COUNT(*) > 0 THEN 'true' ELSE 'false' END AS result,
       CASE WHEN COUNT(*) > 0 THEN '' ELSE '2002' END AS fail_cause
  FROM schedule WHERE @imeddate IS NULL OR meddate = @imeddate;
SELECT meddate, weekday, time, offreason FROM schedule
 WHERE @imeddate IS NULL OR meddate = @imeddate ORDER BY meddate, time;

-- event 4
SELECT CASE WHEN EXISTS (SELECT 1 FROM free_slots WHERE meddate = @imeddate AND time = @itime)
            THEN 'true' ELSE 'false' END AS result,
       CASE WHEN EXISTS (SELECT 1 FROM free_slots WHERE meddate = @imeddate AND time = @itime) THEN ''
            WHEN EXISTS (SELECT 1 FROM bookings WHERE meddate = @imeddate AND time = @itime) THEN '2001'
            ELSE '2002' END AS fail_cause;
SELECT meddate, weekday, time, offreason FROM free_slots
 WHERE meddate || ' ' || time > @imeddate || ' ' || @itime ORDER BY meddate, time LIMIT 1;

-- event 5
INSERT INTO bookings (patno, telephone, meddate, time, Memo)
SELECT CASE WHEN @iuserkey = '미등록' THEN NULL ELSE @ipatno END,
       CASE WHEN @iuserkey = '미등록' THEN @itelephone
            ELSE (SELECT telephone FROM patients WHERE patno = @ipatno) END,
       meddate, time, COALESCE(@iNote, '')
  FROM free_slots WHERE meddate = @imeddate AND time = @itime
   AND (@iuserkey = '미등록' OR EXISTS (SELECT 1 FROM patients WHERE patno = @ipatno));
SELECT CASE WHEN changes() > 0 THEN 'true' ELSE 'false' END AS result,
       CASE WHEN changes() > 0 THEN ''
            WHEN @iuserkey <> '미등록' AND NOT EXISTS (SELECT 1 FROM patients WHERE patno = @ipatno) THEN '1001'
            ELSE '2001' END AS fail_cause;

-- event 6
UPDATE bookings SET meddate = @imeddate, time = @itime
 WHERE ModifyKey = @iModifyKey
   AND EXISTS (SELECT 1 FROM free_slots WHERE meddate = @imeddate AND time = @itime);
SELECT CASE WHEN changes() > 0 THEN 'true' ELSE 'false' END AS result,
       CASE WHEN changes() > 0 THEN ''
            WHEN NOT EXISTS (SELECT 1 FROM bookings WHERE ModifyKey = @iModifyKey) THEN '3001'
            ELSE '2001' END AS fail_cause;

-- event 7
DELETE FROM bookings WHERE ModifyKey = @iModifyKey;
SELECT CASE WHEN changes() > 0 THEN 'true' ELSE 'false' END AS result,
       CASE WHEN changes() > 0 THEN '' ELSE '3001' END AS fail_cause;

-- event 8
SELECT CASE WHEN COUNT(*) > 0 THEN 'true' ELSE 'false' END AS result,
       CASE WHEN COUNT(*) > 0 THEN '' ELSE '1001' END AS fail_cause
  FROM patients WHERE patno = @ipatno;
SELECT meddate, weekday, time, Memo, ModifyKey FROM booking_list
 WHERE patno = @ipatno ORDER BY meddate, time;

-- event 9
SELECT CASE WHEN COUNT(*) > 0 THEN 'true' ELSE 'false' END AS result,
       CASE WHEN COUNT(*) > 0 THEN '' ELSE '3001' END AS fail_cause
  FROM bookings WHERE patno IS NULL AND telephone = @itelephone;
SELECT meddate, weekday, time, Memo, ModifyKey FROM booking_list
 WHERE patno IS NULL AND telephone = @itelephone ORDER BY meddate, time;
