-- The rows that the host keeps, for the stand-in server's new database: the show-at-startup flag
-- and the news address, the sample feed (relative to the project's root, where run.sh starts).
INSERT INTO tbl_CfgOption VALUES ('NewsWPF_ShowWhenStartup', 'True', 'System.Boolean', 'Global');
INSERT INTO tbl_CfgOption VALUES ('NewsWPF_NewsURL', 'stubs/sample-feed.xml', 'System.String', 'Global');
