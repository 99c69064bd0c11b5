-- Schema of the database template data/empty.db3 (built from this file), which DatabaseHelper copies
-- to <userdata>ixdelia.db3 on first start. Columns follow the SQL the code runs against them.

CREATE TABLE CHANNEL (
    oid INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL DEFAULT '',
    number INTEGER NOT NULL DEFAULT 0,
    minor INTEGER NOT NULL DEFAULT 0,
    epg_source TEXT NOT NULL DEFAULT '',
    epg_mapping TEXT NOT NULL DEFAULT ''
);

CREATE TABLE CHANNEL_MAPPING (
    channel_oid INTEGER NOT NULL,
    capture_source_oid INTEGER NOT NULL,
    channel_source_number INTEGER NOT NULL DEFAULT 0,
    tuning TEXT NOT NULL DEFAULT '',
    enabled TEXT NOT NULL DEFAULT 'Y',
    service_type INTEGER NOT NULL DEFAULT 0,
    cached_info TEXT NOT NULL DEFAULT ''
);
CREATE INDEX CHANNEL_MAPPING_CHANNEL ON CHANNEL_MAPPING (channel_oid);

CREATE TABLE CHANNEL_GROUP_NAME (
    oid INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL
);

CREATE TABLE CHANNEL_GROUP (
    channel_oid INTEGER NOT NULL,
    group_oid INTEGER NOT NULL,
    sort INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE CAPTURE_SOURCE (
    oid INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL DEFAULT '',
    enabled TEXT NOT NULL DEFAULT 'Y',
    present TEXT NOT NULL DEFAULT 'Y'
);

CREATE TABLE EPG_EVENT (
    oid INTEGER PRIMARY KEY AUTOINCREMENT,
    channel_oid INTEGER NOT NULL,
    title TEXT,
    subtitle TEXT,
    description TEXT,
    start_time DATETIME,
    end_time DATETIME,
    unique_id TEXT,
    original_air_date DATETIME,
    season INTEGER,
    episode INTEGER
);
CREATE INDEX EPG_EVENT_CHANNEL_TIME ON EPG_EVENT (channel_oid, start_time);
