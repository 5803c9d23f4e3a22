-- Feedback data: help systems and what is logged for them. Applying it twice is harmless.
CREATE TABLE IF NOT EXISTS schemaversion (version integer NOT NULL);
INSERT INTO schemaversion (version) SELECT 1 WHERE NOT EXISTS (SELECT 1 FROM schemaversion);

CREATE TABLE IF NOT EXISTS helpsystems (
    livehelpkey text PRIMARY KEY,
    name text NOT NULL,
    target text,
    synonyms text,
    synonymsupdated timestamp
);

CREATE TABLE IF NOT EXISTS topics (
    livehelpkey text NOT NULL REFERENCES helpsystems ON DELETE CASCADE,
    topicpath text NOT NULL,
    title text,
    PRIMARY KEY (livehelpkey, topicpath)
);

CREATE TABLE IF NOT EXISTS users (
    userguid uuid PRIMARY KEY,
    secretguid uuid NOT NULL UNIQUE,
    active boolean NOT NULL DEFAULT false,
    profile text NOT NULL,
    registered timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS topicviews (
    id serial PRIMARY KEY,
    livehelpkey text NOT NULL REFERENCES helpsystems ON DELETE CASCADE,
    topicpath text NOT NULL,
    topiccounted boolean NOT NULL DEFAULT true,
    ipaddress text,
    referrer text,
    cshid text,
    eventtype smallint,
    operatingsystem text,
    browser text,
    device text,
    useragent text,
    viewed timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS searches (
    id serial PRIMARY KEY,
    livehelpkey text NOT NULL REFERENCES helpsystems ON DELETE CASCADE,
    userguid text,
    ipaddress text,
    searchtype smallint,
    resultcount integer NOT NULL,
    language text,
    query text NOT NULL,
    searched timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS ratings (
    id serial PRIMARY KEY,
    livehelpkey text NOT NULL REFERENCES helpsystems ON DELETE CASCADE,
    topicpath text NOT NULL,
    rating integer NOT NULL,
    rated timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS comments (
    id serial PRIMARY KEY,
    livehelpkey text NOT NULL REFERENCES helpsystems ON DELETE CASCADE,
    topicpath text NOT NULL,
    parentid integer REFERENCES comments ON DELETE SET NULL,
    userguid text NOT NULL,
    username text,
    subject text,
    body text,
    status smallint NOT NULL DEFAULT 0,
    created timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS pulsestreams (
    pageid serial PRIMARY KEY,
    streamid uuid NOT NULL UNIQUE,
    livehelpkey text NOT NULL REFERENCES helpsystems ON DELETE CASCADE,
    topicpath text NOT NULL,
    UNIQUE (livehelpkey, topicpath)
);
