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
