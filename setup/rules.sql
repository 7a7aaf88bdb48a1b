-- rules.db: the admin program reads SELECT * by column index, so the column order matters.
CREATE TABLE tblRules (
    RuleName            TEXT,
    tblSignatureId      INTEGER,
    tblRuleConditionsId INTEGER,
    RuleDesc            TEXT,
    Enable              TEXT,
    IsDeleted           INTEGER NOT NULL DEFAULT 0,
    Priority            INTEGER,
    CreatedBy           TEXT,
    ModifiedBy          TEXT,
    DateCreated         TEXT,
    DateModified        TEXT,
    StopProcessing      TEXT,
    Type                TEXT
);
CREATE TABLE tblRuleConditions (Id INTEGER, Field TEXT, Operator TEXT, Value TEXT);
CREATE TABLE tblSignature (SigRTF TEXT, SigHTML TEXT, Id INTEGER, SigTEXT TEXT);
CREATE TABLE tblFields (FieldName TEXT);
CREATE TABLE tblOperators (OperatorName TEXT, Field TEXT);
CREATE TABLE tblRuletest (Sender TEXT, Recipient TEXT, Subject TEXT, Content TEXT);
CREATE TABLE tblSentSignature (MsgId TEXT, SignatureApplied TEXT, DisclaimerApplied TEXT, SignatureType INTEGER, TimeApplied DATETIME, SentUpdated INTEGER, EmailSender TEXT, ImageList TEXT);
CREATE TABLE tblTemplates (TemplateName TEXT, SignatureHtml TEXT, SignatureRtf TEXT, SignatureText TEXT);
CREATE TABLE tblSentMailboxes (MailBox TEXT);

INSERT INTO tblFields (FieldName) VALUES
    ('Sender'), ('Recipient'), ('Subject'), ('Timings'), ('Message Type'), ('Message Direction');
INSERT INTO tblOperators (OperatorName, Field) VALUES
    ('Is', 'Sender'), ('Contains', 'Sender'),
    ('Exists in OU', 'Sender'), ('Not Exists in OU', 'Sender'),
    ('In Department', 'Sender'), ('Not in Department', 'Sender'),
    ('Is', 'Recipient'), ('Contains', 'Recipient'),
    ('Contains', 'Subject'),
    ('Days', 'Timings'), ('Active Hours', 'Timings'), ('Date Range', 'Timings'),
    ('New Email', 'Message Type'), ('Reply', 'Message Type'), ('Forward', 'Message Type'), ('Out of Office', 'Message Type'),
    ('Internal', 'Message Direction'), ('External', 'Message Direction');
INSERT INTO tblRuletest (rowid, Sender, Recipient, Subject, Content) VALUES (1, '', '', '', '');
