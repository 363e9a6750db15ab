-- HCCAPI's tables and procedures, in PostgreSQL; the SQL Server stand-in calls each procedure by name.
-- Loading it again keeps the data.
CREATE TABLE IF NOT EXISTS app (appid text PRIMARY KEY, apikey text NOT NULL);
CREATE TABLE IF NOT EXISTS users (id int PRIMARY KEY, password text);
CREATE TABLE IF NOT EXISTS section (id int PRIMARY KEY, name text);
CREATE TABLE IF NOT EXISTS request (id serial PRIMARY KEY, code text, sdt text, content text, section_id int, status text,
    capdo int, acccode text, accepted_time timestamp, deadline timestamp, call_time timestamp);
CREATE TABLE IF NOT EXISTS audio_file (id serial PRIMARY KEY, request_id int, file_path text UNIQUE, file_name text,
    file_size int, record_time timestamp, record_date int, record_hms int, line_no text, dial_no text, sdt text, uploader_id text);
CREATE TABLE IF NOT EXISTS phone_redirect (request_id int, redirect_time timestamp, from_no text, to_no text);
CREATE TABLE IF NOT EXISTS dvhc (huyen text, phuong text);

CREATE OR REPLACE FUNCTION p_isAppApikeyValid(appid text, apikey text) RETURNS int LANGUAGE sql AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM app a WHERE a.appid = $1 AND a.apikey = $2) THEN 1 ELSE 0 END $$;

CREATE OR REPLACE FUNCTION p_portal_latestAcceptedList() RETURNS SETOF request LANGUAGE sql AS $$
    SELECT * FROM request r WHERE r.accepted_time IS NOT NULL ORDER BY r.accepted_time DESC LIMIT 10 $$;

CREATE OR REPLACE FUNCTION p_portal_sections() RETURNS TABLE (id int, name text) LANGUAGE sql AS $$
    SELECT s.id, s.name FROM section s ORDER BY s.id $$;

-- a section's accepted requests, newest first, 10 a segment (0 the first)
CREATE OR REPLACE FUNCTION p_portal_sectionLoadMore(section_id int, segment int) RETURNS SETOF request LANGUAGE sql AS $$
    SELECT * FROM request r WHERE r.section_id = $1 AND r.accepted_time IS NOT NULL
    ORDER BY r.accepted_time DESC LIMIT 10 OFFSET 10 * $2 $$;

CREATE OR REPLACE FUNCTION p_portal_searchRequestByPhoneAndCode(sdt text, code text) RETURNS SETOF request LANGUAGE sql AS $$
    SELECT * FROM request r WHERE r.sdt = $1 AND r.code = $2 ORDER BY r.id $$;

-- requests called in from..to (yyyyMMdd, both days included), only those without audio when asked
CREATE OR REPLACE FUNCTION p_requests_phonecallBetween(from_date text, to_date text, miss_audio_only boolean)
    RETURNS SETOF request LANGUAGE sql AS $$
    SELECT * FROM request r WHERE r.call_time >= to_date($1, 'YYYYMMDD') AND r.call_time < to_date($2, 'YYYYMMDD') + 1
    AND NOT ($3 AND EXISTS (SELECT 1 FROM audio_file a WHERE a.request_id = r.id)) ORDER BY r.call_time $$;

CREATE OR REPLACE FUNCTION p_request_getPhoneRedirectInfo(request_id int, redirect_index int) RETURNS SETOF phone_redirect LANGUAGE sql AS $$
    SELECT * FROM phone_redirect p WHERE p.request_id = $1 ORDER BY p.redirect_time LIMIT 1 OFFSET $2 $$;

CREATE OR REPLACE FUNCTION p_requests_getListMissAudio() RETURNS SETOF request LANGUAGE sql AS $$
    SELECT * FROM request r WHERE r.call_time IS NOT NULL
    AND NOT EXISTS (SELECT 1 FROM audio_file a WHERE a.request_id = r.id) ORDER BY r.call_time $$;

-- 1 when the file is stored bound to the request, 0 when there is no such request
CREATE OR REPLACE FUNCTION p_request_addAudioInfo_andBinding(request_id int, file_path text, file_name text, file_size int,
    record_time timestamp, record_date int, record_hms int, line_no text, dial_no text, sdt text, uploader_id text)
    RETURNS int LANGUAGE sql AS $$
    WITH stored AS (INSERT INTO audio_file (request_id, file_path, file_name, file_size, record_time, record_date, record_hms,
            line_no, dial_no, sdt, uploader_id)
        SELECT $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11 WHERE EXISTS (SELECT 1 FROM request r WHERE r.id = $1)
        ON CONFLICT (file_path) DO UPDATE SET request_id = EXCLUDED.request_id RETURNING 1)
    SELECT count(*)::int FROM stored $$;

CREATE OR REPLACE FUNCTION p_requests_getList_Overdue(capdo int) RETURNS SETOF request LANGUAGE sql AS $$
    SELECT * FROM request r WHERE r.capdo = $1 AND r.deadline < localtimestamp ORDER BY r.deadline $$;

-- binds each unbound file to the request with its phone number called within 10 minutes of the recording
CREATE OR REPLACE FUNCTION p_audio_checkAndMatch() RETURNS int LANGUAGE sql AS $$
    WITH bound AS (UPDATE audio_file f SET request_id = m.request_id
        FROM (SELECT DISTINCT ON (a.id) a.id, r.id AS request_id FROM audio_file a
              JOIN request r ON r.sdt = a.sdt AND abs(extract(epoch FROM r.call_time - a.record_time)) <= 600
              WHERE a.request_id IS NULL ORDER BY a.id, abs(extract(epoch FROM r.call_time - a.record_time))) m
        WHERE f.id = m.id RETURNING 1)
    SELECT count(*)::int FROM bound $$;

-- 1 when the file is new, 0 when its path is stored already
CREATE OR REPLACE FUNCTION p_audio_uploadLatest(file_path text, file_name text, file_size int, record_time timestamp,
    record_date int, record_hms int, line_no text, dial_no text, sdt text) RETURNS int LANGUAGE sql AS $$
    WITH stored AS (INSERT INTO audio_file (file_path, file_name, file_size, record_time, record_date, record_hms, line_no, dial_no, sdt)
        VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9) ON CONFLICT (file_path) DO NOTHING RETURNING 1)
    SELECT count(*)::int FROM stored $$;

CREATE OR REPLACE FUNCTION p_request_getAudioFileInfo(request_id int) RETURNS SETOF audio_file LANGUAGE sql AS $$
    SELECT * FROM audio_file a WHERE a.request_id = $1 ORDER BY a.record_time, a.id $$;

CREATE OR REPLACE FUNCTION p_requests_countAllByStatus() RETURNS TABLE (status text, count int) LANGUAGE sql AS $$
    SELECT r.status, count(*)::int FROM request r GROUP BY r.status ORDER BY r.status $$;

-- the requests of that level handled by that account
CREATE OR REPLACE FUNCTION p_requests_xulycapdo(capdo int, acccode text) RETURNS SETOF request LANGUAGE sql AS $$
    SELECT * FROM request r WHERE r.capdo = $1 AND r.acccode = $2 ORDER BY r.id $$;

CREATE OR REPLACE FUNCTION p_app_setup(appid text, apikey text) RETURNS int LANGUAGE sql AS $$
    INSERT INTO app VALUES ($1, $2) ON CONFLICT (appid) DO UPDATE SET apikey = EXCLUDED.apikey;
    SELECT 1 $$;

CREATE OR REPLACE FUNCTION p_dvhc_listHuyenPhuong() RETURNS TABLE (huyen text, phuong text) LANGUAGE sql AS $$
    SELECT d.huyen, d.phuong FROM dvhc d ORDER BY d.huyen, d.phuong $$;

-- 1 when the user's password was set, 0 when there is no such user
CREATE OR REPLACE FUNCTION p_user_resetPassword(id int, password text) RETURNS int LANGUAGE sql AS $$
    WITH updated AS (UPDATE users u SET password = $2 WHERE u.id = $1 RETURNING 1)
    SELECT count(*)::int FROM updated $$;
