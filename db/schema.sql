CREATE TABLE IF NOT EXISTS clinicalsystem (clinsysid integer PRIMARY KEY, clinsysname text);
