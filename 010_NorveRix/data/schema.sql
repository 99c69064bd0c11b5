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
    present TEXT NOT NULL DEFAULT 'Y',
    source_type TEXT NOT NULL DEFAULT '',
    recorder_type TEXT NOT NULL DEFAULT '',
    priority INTEGER NOT NULL DEFAULT 0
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
    episode INTEGER,
    genres TEXT,
    aspect TEXT,
    audio TEXT,
    quality TEXT,
    rating TEXT,
    star_rating TEXT,
    significance TEXT,
    first_run TEXT,
    cast_members TEXT,
    crew_members TEXT
);
CREATE INDEX EPG_EVENT_CHANNEL_TIME ON EPG_EVENT (channel_oid, start_time);

-- Data model (EPGEvent, ScheduledRecording, RecurringRecording, Remembered): guide genres,
-- recordings, recurring recordings and per-client remembered values.
CREATE INDEX EPG_EVENT_TITLE ON EPG_EVENT (title);

CREATE TABLE EPG_GENRE (
    name TEXT PRIMARY KEY,
    epg_color TEXT NOT NULL DEFAULT '0'
);

CREATE TABLE SCHEDULED_RECORDING (
    oid INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT,
    channel_oid INTEGER NOT NULL DEFAULT 0,
    channel_name TEXT,
    capture_source_oid INTEGER NOT NULL DEFAULT 0,
    event_oid INTEGER NOT NULL DEFAULT 0,
    recurrence_oid INTEGER NOT NULL DEFAULT 0,
    start_time DATETIME NOT NULL,
    end_time DATETIME NOT NULL,
    pre_padding INTEGER NOT NULL DEFAULT 0,
    post_padding INTEGER NOT NULL DEFAULT 0,
    priority INTEGER NOT NULL DEFAULT 0,
    quality INTEGER NOT NULL DEFAULT 0,
    status INTEGER NOT NULL DEFAULT 0,
    filename TEXT,
    event_details TEXT,
    failure_reason TEXT,
    match_rules TEXT,
    size INTEGER NOT NULL DEFAULT 0,
    red TEXT,
    green TEXT,
    yellow TEXT,
    blue TEXT
);
CREATE INDEX SCHEDULED_RECORDING_FILENAME ON SCHEDULED_RECORDING (filename);
CREATE INDEX SCHEDULED_RECORDING_RECURRENCE ON SCHEDULED_RECORDING (recurrence_oid);

CREATE TABLE RECURRING_RECORDING (
    oid INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT,
    enabled TEXT NOT NULL DEFAULT 'Y',
    priority INTEGER NOT NULL DEFAULT 0,
    match_rules TEXT NOT NULL DEFAULT '<Rules />'
);

CREATE TABLE REMEMBERED (
    client TEXT NOT NULL,
    name TEXT NOT NULL,
    value TEXT,
    PRIMARY KEY (client, name)
);

-- Video on demand streams an IPTV source offers (VOD.LoadAll, VODHelper), listed by group.
CREATE TABLE VOD (
    oid INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL DEFAULT '',
    group_name TEXT NOT NULL DEFAULT '',
    artwork_url TEXT NOT NULL DEFAULT '',
    url TEXT NOT NULL DEFAULT '',
    capture_source_oid INTEGER NOT NULL DEFAULT 0
);

-- Logged-in /service sessions (SecurityHelper), so a session survives a restart for its address.
CREATE TABLE SESSION (
    sid TEXT PRIMARY KEY,
    address TEXT NOT NULL,
    permission INTEGER NOT NULL,
    timestamp DATETIME NOT NULL
);

-- Recorder settings per capture source (TalneNia.IPTVRecorder, TalneNia.ExtrasRecorder).
CREATE TABLE IPTV_RECORDER (
    capture_source_oid INTEGER PRIMARY KEY,
    m3u TEXT NOT NULL DEFAULT '',
    xmltv TEXT NOT NULL DEFAULT '',
    groups TEXT NOT NULL DEFAULT 'all',
    max_connections INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE EXTRA_RECORDER (
    capture_source_oid INTEGER PRIMARY KEY,
    device_identifier TEXT NOT NULL DEFAULT '',
    max_connections INTEGER NOT NULL DEFAULT 1
);

-- Tuners of network devices (TalneNia.HDHomeRunRecorder, TalneNia.SATIPRecorder: server address and frontend).
CREATE TABLE HDHOMERUN_RECORDER (
    capture_source_oid INTEGER PRIMARY KEY,
    device_identifier TEXT NOT NULL DEFAULT '',
    tuner INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE SATIP_RECORDER (
    capture_source_oid INTEGER PRIMARY KEY,
    device_identifier TEXT NOT NULL DEFAULT '',
    tuner INTEGER NOT NULL DEFAULT 1,
    device_standard TEXT NOT NULL DEFAULT 'SAT>IP'
);

-- Tuners in this machine, driven through the device host (TalneNia.DigitalRecorder, AnalogRecorder).
CREATE TABLE DIGITAL_RECORDER (
    capture_source_oid INTEGER PRIMARY KEY,
    device_filter TEXT NOT NULL DEFAULT '',
    device_instance INTEGER NOT NULL DEFAULT 0,
    device_standard TEXT NOT NULL DEFAULT '',
    ini_file TEXT NOT NULL DEFAULT '',
    common_interface_method INTEGER NOT NULL DEFAULT 0,
    common_interface_instances INTEGER NOT NULL DEFAULT 0,
    lnb_low_osc INTEGER NOT NULL DEFAULT 0,
    lnb_high_osc INTEGER NOT NULL DEFAULT 0,
    lnb_switch INTEGER NOT NULL DEFAULT 0,
    diseqc INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE DIGITAL_RECORDER_LNB (
    capture_source_oid INTEGER NOT NULL,
    lnb_index INTEGER NOT NULL,
    ini_file TEXT NOT NULL DEFAULT '',
    lnb_low_osc INTEGER NOT NULL DEFAULT 0,
    lnb_high_osc INTEGER NOT NULL DEFAULT 0,
    lnb_switch INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (capture_source_oid, lnb_index)
);

CREATE TABLE ANALOG_RECORDER (
    capture_source_oid INTEGER PRIMARY KEY,
    device_instance INTEGER NOT NULL DEFAULT 0,
    changer_exe TEXT NOT NULL DEFAULT '',
    changer_args TEXT NOT NULL DEFAULT '',
    device_filter TEXT NOT NULL DEFAULT ''
);

CREATE TABLE HDPVR_RECORDER (
    capture_source_oid INTEGER PRIMARY KEY,
    device_filter TEXT NOT NULL DEFAULT '',
    device_instance INTEGER NOT NULL DEFAULT 0,
    input_source TEXT NOT NULL DEFAULT '',
    audio_input_source TEXT NOT NULL DEFAULT '',
    changer_exe TEXT NOT NULL DEFAULT '',
    changer_args TEXT NOT NULL DEFAULT ''
);

-- Artwork the listings service offers per show or film (TalneNia.Metadata.SchedulesDirectArtwork):
-- one row per type (1 fanart, 2 poster, 3 landscape).
CREATE TABLE SD_ARTWORK (
    show_id TEXT NOT NULL,
    type INTEGER NOT NULL,
    url TEXT NOT NULL
);
CREATE INDEX SD_ARTWORK_SHOW ON SD_ARTWORK (show_id);

-- Resume points (TalneNia.PlaybackPositionHelper), keyed by the file's bare name.
CREATE TABLE PLAYBACK_POSITION (
    oid INTEGER PRIMARY KEY AUTOINCREMENT,
    filename TEXT NOT NULL,
    position INTEGER NOT NULL DEFAULT 0,
    duration INTEGER NOT NULL DEFAULT 0,
    last_watched DATETIME NOT NULL
);
