-- Tables that Worker fills. Columns stand in the order and types of the DataTables that fill
-- them, since the bulk copy maps by position.
CREATE TABLE IDENTITIES (
    ID INT,
    Status VARCHAR(255),
    StartDate VARCHAR(255),
    EndDate VARCHAR(255),
    Department VARCHAR(255),
    FirstName VARCHAR(255),
    MiddleName VARCHAR(255),
    LastName VARCHAR(255),
    Email VARCHAR(255)
);

CREATE TABLE GRUPOSUSERS (
    UserID INT,
    GroupID INT,
    GroupName VARCHAR(255)
);

CREATE TABLE CREDENTIALS (
    id INT,
    startDate DATETIME,
    endDate DATETIME,
    credentialType_id INT,
    user_id INT,
    card_id INT
);

CREATE TABLE GROUPS (
    GroupID INT,
    GroupName VARCHAR(255)
);
