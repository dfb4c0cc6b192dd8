-- PostgreSQL schema for what only SQL text reads. The EF model creates its own tables
-- (EnterpriseDBContext); this script, run after it on an empty database, adds the tables and
-- views (SQL Server views such as TPO_R) that no EF entity maps, with only the columns that the
-- use cases' SQL text reads, and the columns that this SQL reads on tables the EF model creates
-- without them. Names are unquoted, as the SQL text names them (PostgreSQL folds them to lower
-- case). Every statement can run again.

-- Operation types (TpO) and their integration settings.
CREATE TABLE IF NOT EXISTS TPO_R (
    OID integer PRIMARY KEY,
    HIERARQUIANUMERO varchar(20),
    HIERARQUIAMASCARA varchar(30),
    NOME varchar(100),
    ACEITALANCAMENTO integer
);
CREATE TABLE IF NOT EXISTS TPOINTEGRACAO (
    OID integer PRIMARY KEY,
    NOMEINTERNO varchar(100)
);
CREATE TABLE IF NOT EXISTS TPOINTERFERENCIA (
    RTPO integer,
    RTPOINTEGRACAO integer,
    VALOR varchar(254)
);

-- People: any person, suppliers, customers, branches.
CREATE TABLE IF NOT EXISTS PESSOA_R (
    OID integer PRIMARY KEY,
    NOME varchar(100)
);
CREATE TABLE IF NOT EXISTS FORNECEDOR_R (
    OID integer PRIMARY KEY,
    NOME varchar(100),
    IDENTIFICADOR varchar(20),
    INSCRICAOESTADUAL varchar(20)
);
CREATE TABLE IF NOT EXISTS CLIENTE_R (
    OID integer PRIMARY KEY,
    NOME varchar(100),
    IDENTIFICADOR varchar(20)
);
CREATE TABLE IF NOT EXISTS FILIAL_R (
    OID integer PRIMARY KEY,
    FILIAL varchar(2),
    NOME varchar(100),
    IDENTIFICADOR varchar(20)
);

-- Addresses (ObterEnderecosPessoa).
CREATE TABLE IF NOT EXISTS ENDERECO_R (
    OID integer PRIMARY KEY,
    RITEM integer,
    RCLASSIFICACAO integer,
    RCIDADE integer
);
CREATE TABLE IF NOT EXISTS CIDADE_R (
    OID integer PRIMARY KEY,
    RPROVINCIA integer
);
CREATE TABLE IF NOT EXISTS PROVINCIA_R (
    OID integer PRIMARY KEY,
    SIGLA varchar(2)
);

-- Categories, document types, units.
CREATE TABLE IF NOT EXISTS CATEGORIA_R (
    OID integer PRIMARY KEY,
    NOME varchar(100)
);
CREATE TABLE IF NOT EXISTS TIPODEDOCUMENTO_R (
    OID integer PRIMARY KEY,
    NOME varchar(100),
    RSUPER integer,
    RTRATAMENTO integer
);
CREATE TABLE IF NOT EXISTS UNIDADE_R (
    OID integer PRIMARY KEY,
    SIMBOLO varchar(3),
    NOME varchar(50)
);

-- Products as the product search lists them.
CREATE TABLE IF NOT EXISTS LISTAGEMPRODUTOCAD_V (
    CODPRO varchar(5) PRIMARY KEY,
    DV varchar(1),
    DESCR varchar(60),
    DESCRICAOLONGA varchar(254),
    CODINTERNO varchar(20),
    CODPROFABRICANTE varchar(30),
    UNID1 varchar(3),
    UNID2 varchar(3),
    UNID3 varchar(3),
    ORIGEM varchar(1),
    CF varchar(10),
    FACONV numeric(15,6),
    FACONV3 numeric(15,6),
    CODFOR integer
);

-- Payables and receivables as the searches list them.
CREATE TABLE IF NOT EXISTS CONTAAPAGAR_R (
    OID integer PRIMARY KEY,
    CODIGO varchar(20),
    EMISSAO timestamp,
    CHEGADA timestamp,
    VENCIMENTO timestamp,
    VALORNAMOEDA1 numeric(15,2),
    RDESTINATARIO integer,
    REMITENTE integer,
    CRIADOEM timestamp
);
CREATE TABLE IF NOT EXISTS CONTAARECEBER_R (
    OID integer PRIMARY KEY,
    CODIGO varchar(20),
    EMISSAO timestamp,
    VENCIMENTO timestamp,
    VALORNAMOEDA1 numeric(15,2),
    REMITENTE integer,
    RDESTINATARIO integer,
    CRIADOEM timestamp
);

-- Columns that SQL text reads on tables the EF model creates without them.
ALTER TABLE ITEM ADD COLUMN IF NOT EXISTS NOME varchar(100);
ALTER TABLE CATEGORIA ADD COLUMN IF NOT EXISTS RSUPER integer;
ALTER TABLE FILIALCAD ADD COLUMN IF NOT EXISTS CGC varchar(20);
ALTER TABLE ITEMFILEST ADD COLUMN IF NOT EXISTS BLOQUEARCOMPRA integer;
ALTER TABLE PRODREFCAD ADD COLUMN IF NOT EXISTS CODEAN numeric(14);
ALTER TABLE CADTEXTCAD ADD COLUMN IF NOT EXISTS DESCR varchar(60);
ALTER TABLE COMPLEMENTONFENTRA ADD COLUMN IF NOT EXISTS DTCRIACAO timestamp;
ALTER TABLE COMPLEMENTONFSAIDA ADD COLUMN IF NOT EXISTS DTCRIACAO timestamp;
