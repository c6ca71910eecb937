-- Tables and stored procedures that Log writes through (MariaDB / MySQL).
-- DBMA adds the "p" prefix to every input parameter; the output of sp_LogError_Insert is named
-- exactly as Log passes it: ID.

CREATE TABLE IF NOT EXISTS HistoryLog (
    ID          BIGINT AUTO_INCREMENT PRIMARY KEY,
    CreateDate  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    IP          VARCHAR(64),
    UserID      VARCHAR(64),
    ObjectGUID  VARCHAR(36),
    FuncId      INT NOT NULL DEFAULT 0,
    LogContent  TEXT
);

CREATE TABLE IF NOT EXISTS ActivityLog (
    ID          BIGINT AUTO_INCREMENT PRIMARY KEY,
    CreateDate  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    IP          VARCHAR(64),
    UserID      VARCHAR(64),
    ObjectGUID  VARCHAR(36),
    LogContent  TEXT
);

CREATE TABLE IF NOT EXISTS ErrorLog (
    ID             BIGINT AUTO_INCREMENT PRIMARY KEY,
    CreateDate     DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LogContent     TEXT,
    TypeLog        INT NOT NULL DEFAULT 0,
    StatusId       INT NOT NULL DEFAULT 0,
    ProcessContent TEXT,
    IsProcessed    BOOLEAN NOT NULL DEFAULT FALSE
);

DROP PROCEDURE IF EXISTS sp_LogHistory_Insert;
DROP PROCEDURE IF EXISTS sp_LogActivity_Insert;
DROP PROCEDURE IF EXISTS sp_LogError_Insert;
DROP PROCEDURE IF EXISTS sp_LogHistory_ReadByObjectGUID;

DELIMITER //

CREATE PROCEDURE sp_LogHistory_Insert(IN pLogContent TEXT, IN pObjectGUID VARCHAR(36), IN pFuncId INT, IN pUserID VARCHAR(64), IN pIP VARCHAR(64))
BEGIN
    INSERT INTO HistoryLog (LogContent, ObjectGUID, FuncId, UserID, IP) VALUES (pLogContent, pObjectGUID, pFuncId, pUserID, pIP);
END //

CREATE PROCEDURE sp_LogActivity_Insert(IN pLogContent TEXT, IN pObjectGUID VARCHAR(36), IN pUserID VARCHAR(64), IN pIP VARCHAR(64))
BEGIN
    INSERT INTO ActivityLog (LogContent, ObjectGUID, UserID, IP) VALUES (pLogContent, pObjectGUID, pUserID, pIP);
END //

CREATE PROCEDURE sp_LogError_Insert(IN pLogContent TEXT, IN pTypeLog INT, OUT ID BIGINT)
BEGIN
    INSERT INTO ErrorLog (LogContent, TypeLog) VALUES (pLogContent, pTypeLog);
    SET ID = LAST_INSERT_ID();
END //

CREATE PROCEDURE sp_LogHistory_ReadByObjectGUID(IN pObjectGUID VARCHAR(36))
BEGIN
    SELECT ROW_NUMBER() OVER (ORDER BY ID) AS STT, ID, CreateDate, IP, UserID, ObjectGUID, FuncId, LogContent
    FROM HistoryLog WHERE ObjectGUID = pObjectGUID ORDER BY ID;
END //

DELIMITER ;
