-- Sample rows for station ST01, to try the example in db mode: a ratio setting and a gas ratio
-- setting waiting to be sent (IsExec 1), and an hour of readings waiting to be sent (IsExec 0).
INSERT INTO dbo.GRatio VALUES ('5a3e0c1d-7b2f-4c8e-9a61-000000000001', 'ST01', 1.5, 0.5, 4, 1, 1, 1);
INSERT INTO dbo.GRatioGas VALUES ('5a3e0c1d-7b2f-4c8e-9a61-000000000002', 'ST01', 1.1, 1.2, 1.3, 1.4, 1.5, 1.6, 1.7, 1.8, 5, 0.5, 1, 1);
INSERT INTO dbo.GTransData VALUES ('5a3e0c1d-7b2f-4c8e-9a61-000000000011', 'ST01', 'PM10', 0, 45.678, '2026-12-13 12:00:00', 60, 0, 0, 0);
INSERT INTO dbo.GTransData VALUES ('5a3e0c1d-7b2f-4c8e-9a61-000000000012', 'ST01', 'PM25', 0, 30.1, '2026-12-13 12:00:00', 60, 0, 0, 0);
INSERT INTO dbo.GTransData VALUES ('5a3e0c1d-7b2f-4c8e-9a61-000000000013', 'ST01', 'SO2', 1, 0.0456, '2026-12-13 12:00:00', 60, 0, 0, 0);
INSERT INTO dbo.GTransData VALUES ('5a3e0c1d-7b2f-4c8e-9a61-000000000014', 'ST01', 'NO2', 1, 0.25, '2026-12-13 12:00:00', 60, 0, 0, 0);
