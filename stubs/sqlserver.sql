-- Stand-in: the SQL Server built-ins that the program's given SQL text calls and PostgreSQL lacks,
-- as small PostgreSQL functions and an operator, so that this SQL runs unchanged on the local
-- PostgreSQL that stands in for SQL Server. scripts/db applies it to the database at each start;
-- every statement can run again (CREATE OR REPLACE, and a DO block for the operator).

-- ISNULL(a, b): b when a is NULL (the arguments are brought to a common type, as in SQL Server).
CREATE OR REPLACE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';

-- LEN(s): length without the trailing spaces.
CREATE OR REPLACE FUNCTION len(text) RETURNS integer
    LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';

-- GETDATE(): the server's local date and time.
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp without time zone
    LANGUAGE sql STABLE AS 'SELECT LOCALTIMESTAMP';

-- a + b on text: concatenation (NULL when either is NULL, as in SQL Server).
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_operator
                   WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
        CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
    END IF;
END
$$;
