-- Tables of the stored filter conditions (src/BusinessLayer/SelectCondition.cs,
-- OrderConditionForFilterCollection.cs): the condition groups and conditions of saved filters
-- (e.g. profile filters) and their ordering requests.

-- A group of conditions; intOperator is EnumBindOperator (0 NONE, 1 AND, 2 OR, 3 NOT, 4 LIKE).
-- Top groups have no parent; a filter refers to its top group by intIDSelectConditionNode.
CREATE TABLE dbo.DYN_SelectConditionNode (
    intIDSelectConditionNode INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDParentNode INT NULL,
    intOperator INT NOT NULL DEFAULT 1,
    intOrder INT NOT NULL DEFAULT 0
)
GO

-- A condition: constraint name, value(s) and EnumSearchOperator (0 Equal, 1 Empty,
-- 2 GreaterThan, 3 GreaterEqual, 4 LessThan, 5 LessEqual, 6 Contains, 7 Like, 8 OnSearchNode,
-- 9 PropertyValueUnionHasOneOf).
CREATE TABLE dbo.DYN_SelectCondition (
    intIDSelectCondition INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDSelectConditionNode INT NOT NULL,
    strConstraint NVARCHAR(200) NOT NULL,
    strPossibleValues NVARCHAR(4000) NULL,
    intSearchOperator INT NOT NULL DEFAULT 0,
    bitValueAsParameter BIT NOT NULL DEFAULT 1,
    intOrder INT NOT NULL DEFAULT 0
)
GO

-- An ordering request of a filter; bitIsDesc NULL = direction not given.
CREATE TABLE dbo.DYN_OrderCondition (
    intIDOrderCondition INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDFilter INT NOT NULL,
    strConstraint NVARCHAR(200) NOT NULL,
    intPosition INT NOT NULL DEFAULT 0,
    bitIsDesc BIT NULL,
    bitIsPreOrdering BIT NOT NULL DEFAULT 0
)
GO
