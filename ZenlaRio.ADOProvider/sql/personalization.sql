-- Table of NxPersonalizationProvider: one personalization blob per user, page path and
-- application; shared (site-wide) rows have a NULL username.
CREATE TABLE personalization (
  username CHARACTER VARYING(256),
  path CHARACTER VARYING(256) NOT NULL,
  applicationname CHARACTER VARYING(256) NOT NULL,
  personalizationblob BINARY LARGE OBJECT
);
