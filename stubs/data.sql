-- A small site for the SQL Server stand-in: its IKN, two regions and a few schools, some of them
-- missing a director, an email or a required module.

EXEC sp_addextendedproperty @name = N'IKN', @value = N'ZN-4471-02 ';

INSERT INTO G_Regions (RegionID, Code, RegionName, SortOrder) VALUES (-1, 'AG', 'Agency', 0);
INSERT INTO G_Regions (RegionID, Code, RegionName, SortOrder) VALUES (1, 'N', 'North', 1);
INSERT INTO G_Regions (RegionID, Code, RegionName, SortOrder) VALUES (2, 'S', 'South', 2);

INSERT INTO G_Schools (SchoolID, RegionID, Code, SchoolName, Director, EmailAddress, Address1, City, Region, PostalCode, AreaCode1, PhoneNumber1, SortOrder, SyncAttendance)
    VALUES (-1, -1, 'AG', 'Agency Office', 'Dana Reyes', 'office@example.org', '1 Main St', 'Springfield', 'IL', '62701', '217', '5550100', 0, 0);
INSERT INTO G_Schools (SchoolID, RegionID, Code, SchoolName, Director, EmailAddress, Address1, City, Region, PostalCode, AreaCode1, PhoneNumber1, SortOrder, SyncAttendance)
    VALUES (3, 1, 'MAP', 'Maple Street Center', 'Ann Lee', 'maple@example.org', '12 Maple St', 'Springfield', 'IL', '62702', '217', '5550103', 1, 0);
INSERT INTO G_Schools (SchoolID, RegionID, Code, SchoolName, Director, EmailAddress, Address1, City, Region, PostalCode, AreaCode1, PhoneNumber1, SortOrder, SyncAttendance)
    VALUES (7, 1, 'OAK', 'Oak Grove Preschool', '', 'oak@example.org', '7 Oak Ave', 'Springfield', 'IL', '62703', '217', '5550107', 2, 0);
INSERT INTO G_Schools (SchoolID, RegionID, Code, SchoolName, Director, EmailAddress, Address1, City, Region, PostalCode, AreaCode1, PhoneNumber1, SortOrder, SyncAttendance)
    VALUES (12, 2, 'PIN', 'Pine Hill Academy', 'Raj Patel', '', '40 Pine Rd', 'Chatham', 'IL', '62629', '217', '5550112', 1, 0);
INSERT INTO G_Schools (SchoolID, RegionID, Code, SchoolName, Director, EmailAddress, Address1, City, Region, PostalCode, AreaCode1, PhoneNumber1, SortOrder, SyncAttendance)
    VALUES (15, 2, 'CED', 'Cedar Park Kids', 'Mia Chen', 'cedar@example.org', '3 Cedar Ln', 'Chatham', 'IL', '62629', '217', '5550115', 2, 0);
INSERT INTO G_Schools (SchoolID, RegionID, Code, SchoolName, Director, EmailAddress, Address1, City, Region, PostalCode, AreaCode1, PhoneNumber1, SortOrder, SyncAttendance)
    VALUES (18, 2, 'ELM', 'Elm Court Early Learning', 'Sam Ortiz', 'elm@example.org', '9 Elm Ct', 'Chatham', 'IL', '62629', '217', '5550118', 3, 1);
INSERT INTO G_Schools (SchoolID, RegionID, Code, SchoolName, Director, EmailAddress, Address1, City, Region, PostalCode, AreaCode1, PhoneNumber1, SortOrder, SyncAttendance)
    VALUES (21, 2, 'BIR', 'Birch Lane School', '', 'birch@example.org', '21 Birch Ln', 'Chatham', 'IL', '62629', '217', '5550121', 4, 0);

-- Cedar Park lacks Employee Data; Birch Lane has no lock row at all, nor a director.
INSERT INTO G_SchoolLocks (SchoolID, FDLocked, FALocked, EDLocked) VALUES (3, 1, 1, 1);
INSERT INTO G_SchoolLocks (SchoolID, FDLocked, FALocked, EDLocked) VALUES (7, 1, 0, 1);
INSERT INTO G_SchoolLocks (SchoolID, FDLocked, FALocked, EDLocked) VALUES (12, 1, 0, 1);
INSERT INTO G_SchoolLocks (SchoolID, FDLocked, FALocked, EDLocked) VALUES (15, 1, 1, 0);
INSERT INTO G_SchoolLocks (SchoolID, FDLocked, FALocked, EDLocked) VALUES (18, 1, 1, 1);
