-- The table engineer mode records lamps in (save_Lamp_version), in the database Shipped_management_system.
CREATE TABLE [dbo].[FW_update_Log] (
    [SN] nvarchar(50) NOT NULL,
    [status] nvarchar(10) NOT NULL,
    [datetime] datetime NOT NULL,
    [CB] nvarchar(20) NULL,
    [DB] nvarchar(20) NULL
);
