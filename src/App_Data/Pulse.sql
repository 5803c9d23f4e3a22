-- The Pulse site's users' groups. A user is an administrator with a row (user Guid, 'Administrators').
CREATE TABLE IF NOT EXISTS usergroups (
    userguid uuid NOT NULL,
    groupname text NOT NULL,
    PRIMARY KEY (userguid, groupname)
);
