-- Settings database jde_2_xl.rdsdb: one row per type; the service reads the "FW" row.
-- Every column is read with a direct cast, so none may be NULL.
CREATE TABLE JDE_FWRDS_Settings (
    sType TEXT,
    nUsedCount INTEGER,
    sWatchFolder TEXT,
    sLogFolder TEXT,
    nRetainedDays INTEGER,
    nFileSizeLimitBytes INTEGER,
    sSeriLogValue TEXT,
    nLogLevel INTEGER,
    sTemplateFolder TEXT,
    sExamplesFolder TEXT,
    sWatermarkText TEXT,
    sCCWatermarkText TEXT,
    sArchiveFolder TEXT,
    sArchiveFileNameMask TEXT,
    sArchiveFolder_Test TEXT,
    sArchiveFileNameMask_Test TEXT,
    sSMTP TEXT,
    nPort INTEGER,
    sReplyTo TEXT,
    sSendFrom TEXT,
    sDefaultSubject TEXT,
    sDefaultBody TEXT,
    sCompanyName TEXT,
    sPDFLogoFolder TEXT,
    sPDFPrintedFormsFolder TEXT,
    sNonProdEmailSubject_Prefix TEXT,
    sNonProdEmailSubject_Suffix TEXT,
    sFuse1 TEXT, sFuse2 TEXT, sFuse3 TEXT, sFuse4 TEXT, sFuse5 TEXT,
    sFuse6 TEXT, sFuse7 TEXT, sFuse8 TEXT, sFuse9 TEXT,
    nFuse1 INTEGER, nFuse2 INTEGER, nFuse3 INTEGER, nFuse4 INTEGER, nFuse5 INTEGER,
    nFuse6 INTEGER, nFuse7 INTEGER, nFuse8 INTEGER, nFuse9 INTEGER
);

-- Folders are relative to the folder the service starts in. nFileSizeLimitBytes 0 means 100 MB.
INSERT INTO JDE_FWRDS_Settings VALUES (
    'FW', 0, 'watch', 'logs', 7, 0, 'DEBUG', 0,
    '', '', '', '', 'archive', '', '', '',
    '', 0, '', '', '', '', '', '', '', '', '',
    '', '', '', '', '', '', '', '', '',
    0, 0, 0, 0, 0, 0, 0, 0, 0
);
