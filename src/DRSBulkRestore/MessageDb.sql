CREATE TABLE FolderItems (messageobjectid TEXT, mailboxobjectid TEXT, deleted BOOLEAN, dispatch BOOLEAN,
    recent BOOLEAN, seen BOOLEAN);
CREATE TABLE MessageParts (MessageObjectID TEXT, SequenceNumber INTEGER, FileName TEXT, Header TEXT,
    ToAlias TEXT, ToAddress TEXT, ToDisplayName TEXT, FromAddress TEXT, FromDisplayName TEXT,
    ArrivalTime DATETIME, MessageID TEXT, CallerANI TEXT, Subject TEXT, Read BOOLEAN,
    PriorityUrgent BOOLEAN, SensitivityPrivate BOOLEAN, IsSecure BOOLEAN);
CREATE TABLE Messages (ObjectId TEXT, FromAlias TEXT, FromAddress TEXT, FromDisplayName TEXT,
    ToAlias TEXT, ToAddress TEXT, ToDisplayName TEXT, CreationTime TEXT, Subject TEXT, Type TEXT,
    CallerANI TEXT, HandlerID TEXT, rfc822MessageID TEXT, sensitivityPrivate BOOLEAN,
    priorityUrgent BOOLEAN, IsSecure BOOLEAN);
CREATE TABLE Users (Alias TEXT, DisplayName TEXT, SMTPAddress TEXT);
