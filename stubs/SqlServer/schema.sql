CREATE TABLE tbl_CfgOption (fld_strOptName TEXT, fld_strOptions TEXT, fld_strDataType TEXT, fld_strLocale TEXT);
