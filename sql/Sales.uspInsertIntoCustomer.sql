-- The procedure that GatherDataADOInsert calls; run once against AdventureWorks.
CREATE PROCEDURE Sales.uspInsertIntoCustomer
AS
INSERT INTO Sales.Customer (TerritoryID, CustomerType) VALUES (10, 'I')
GO
