-- The configuration database: devices, measurements and the active measurements a host hands its adapters.
CREATE TABLE Device (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL UNIQUE,
    Name TEXT
);

CREATE TABLE Measurement (
    PointID INTEGER PRIMARY KEY AUTOINCREMENT,
    SignalID TEXT NOT NULL UNIQUE DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6)))),
    DeviceID INTEGER REFERENCES Device(ID),
    PointTag TEXT NOT NULL UNIQUE,
    AlternateTag TEXT,
    SignalReference TEXT,
    Description TEXT,
    SignalType TEXT NOT NULL,
    Historian TEXT NOT NULL DEFAULT 'PPA'
);

CREATE VIEW ActiveMeasurements AS
SELECT Measurement.Historian || ':' || Measurement.PointID AS ID, Measurement.SignalID, Measurement.PointTag,
    Measurement.SignalType, Device.Acronym AS Device
FROM Measurement LEFT JOIN Device ON Device.ID = Measurement.DeviceID;
