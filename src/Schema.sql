-- Tables of TelviRen (SQL Server). T_Dust_RemoteCmd: "Dust" stands for the table name that the
-- caller hands to TelviRenMng.
CREATE TABLE dbo.GTLog (
    ID uniqueidentifier,
    Ctype int,
    Pkg nvarchar(2000),
    Ctime datetime,
    Did nvarchar(50)
);

CREATE TABLE dbo.GTransData (
    ID uniqueidentifier,
    Did nvarchar(50),
    ParamCode nvarchar(20),
    ParamType int,
    DsValue float,
    DTime datetime,
    Interval int,
    ExecIndex int,
    StationType int,
    IsExec int
);

CREATE TABLE dbo.GRatio (
    ID uniqueidentifier,
    Did nvarchar(50),
    GRatio float,
    SRatio float,
    RandomH float,
    RandomL float,
    ESwitch int,
    IsExec int
);

CREATE TABLE dbo.GRatioGas (
    ID uniqueidentifier,
    Did nvarchar(50),
    O3GRatio float,
    O3SRatio float,
    NO2GRatio float,
    NO2SRatio float,
    SO2GRatio float,
    SO2SRatio float,
    COGRatio float,
    COSRatio float,
    RandomH float,
    RandomL float,
    ESwitch int,
    IsExec int
);

CREATE TABLE dbo.T_Dust_RemoteCmd (
    TID nvarchar(50),
    MN nvarchar(50),
    CmdType nvarchar(20),
    ExeStatDetail nvarchar(200),
    ExeStat int,
    ExeResult int,
    ExeResultDetail nvarchar(500)
);
