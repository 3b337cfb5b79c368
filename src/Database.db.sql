CREATE TABLE _mems (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT,
    info TEXT,
    frequency REAL,
    mode TEXT,
    filter TEXT,
    ctcss TEXT,
    dcs TEXT,
    rpt TEXT,
    rptOffset INTEGER
);
CREATE TABLE _events (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    mem_id INTEGER,
    _date TEXT,
    _hour INTEGER,
    _minute INTEGER,
    _lasts INTEGER,
    name TEXT,
    info TEXT,
    _type INTEGER,
    _day_of_week TEXT,
    _day INTEGER
);
