-- Stand-in do banco Oracle do ERP Consinco, em PostgreSQL: as tabelas de integracao que o selrolin
-- grava, as views do ERP que ele le (aqui tabelas simples, nas colunas e na ordem que os leitores
-- pedem, preenchidas por quem roda) e as duas procedures do ERP na forma mais simples que funciona.

-- Funcoes Oracle usadas nas instrucoes
CREATE FUNCTION nvl(anyelement, anyelement) RETURNS anyelement LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION trunc(timestamp) RETURNS date LANGUAGE sql IMMUTABLE AS 'SELECT $1::date';

-- Tabelas de integracao
CREATE TABLE prct_orders (
    idforcavenda varchar(50),
    cnpj_cpf varchar(20),
    numpedrca varchar(20),
    codplpag varchar(10),
    dtinclusao timestamp,
    codcli varchar(20),
    codfilial varchar(10),
    codfilialnf varchar(10),
    codcob varchar(10),
    codusur varchar(10),
    planopagamentook varchar(1) DEFAULT 'N',
    cobrancaok varchar(1) DEFAULT 'N',
    rcaok varchar(1) DEFAULT 'N',
    filialok varchar(1) DEFAULT 'N',
    status varchar(1) DEFAULT 'N',
    autorizado varchar(1) DEFAULT 'N',
    situacao_pedido varchar(2),
    data_situacao timestamp,
    situacao_pedidobr varchar(2),
    data_situacaobr timestamp,
    nro_pedvendabrinde numeric
);

CREATE TABLE prct_ordersitem (
    idforcavenda varchar(50),
    numpedrca varchar(20),
    numitem varchar(20),
    codauxiliar varchar(20),
    qtvendida numeric,
    qtpromocionada numeric,
    ptabela numeric,
    pvenda numeric,
    ppromocao numeric,
    qtestoquedisp numeric,
    estoqueok varchar(1) DEFAULT 'N',
    precook varchar(1) DEFAULT 'N',
    status varchar(1) DEFAULT 'N',
    data_processamento timestamp
);

CREATE TABLE prct_orderbrindes (
    idforcavenda varchar(50),
    numpedrca varchar(20),
    numitem varchar(20),
    codauxiliar varchar(20),
    qt numeric
);

CREATE TABLE prct_orders_canais (
    nro_pedvenda numeric,
    nro_empresa numeric,
    situacao_pedido varchar(2),
    data_situacao timestamp
);

CREATE TABLE prct_enviodevolucao (seq_nota numeric, data_envio timestamp);

CREATE TABLE prc_enviocliente (cod_interno numeric, data_envio timestamp);

-- Views do ERP
CREATE TABLE prcv_orders (
    name varchar(100),
    businessgroupexternalcode varchar(20),
    businessline integer,
    type integer,
    document varchar(20),
    address varchar(100),
    zipcode varchar(10),
    citycode varchar(10),
    statecode varchar(2),
    creatorsystemordercode varchar(50),
    erpordercode numeric,
    system integer,
    wayofordering integer,
    capturedate varchar(30),
    status varchar(1),
    statusdate varchar(30),
    reasonstatus varchar(100),
    billingdate varchar(30),
    paymentplancode numeric,
    paymentmode numeric,
    vendorcode numeric,
    origem varchar(10),
    nro_empresa numeric,
    nro_segmento integer
);

CREATE TABLE prcv_ordersitem (
    idforcavenda varchar(50),
    nropedvenda numeric,
    number varchar(20),
    ean varchar(20),
    originalquantity numeric,
    finalquantity numeric,
    cancelledquantity numeric,
    unitpricelistvalue numeric,
    unitpricevalue numeric,
    totalvalue numeric,
    billingdate varchar(30),
    erpnumber varchar(20)
);

CREATE TABLE prcv_ordersitembrinde (
    idforcavenda varchar(50),
    nropedvenda numeric,
    number varchar(20),
    ean varchar(20),
    originalquantity numeric,
    finalquantity numeric,
    erpnumber varchar(20),
    billingdate varchar(30)
);

CREATE TABLE prcv_cliente (
    cod_interno numeric,
    name varchar(100),
    businessgroupexternalcode varchar(20),
    businessline integer,
    type integer,
    document varchar(20),
    address varchar(100),
    zipcode varchar(10),
    citycode integer,
    statecode varchar(2),
    dta_inclusao timestamp,
    dta_alteracao timestamp
);

CREATE TABLE prcv_devolucoes (
    seq_nota numeric,
    creatorsystemordercode varchar(50),
    erpordercode integer,
    type integer,
    date varchar(30)
);

CREATE TABLE prcv_devolucoesitem (
    seq_nota numeric,
    creatorsystemordercode varchar(50),
    erpordercode integer,
    erptransationcode numeric,
    erpnumber varchar(20),
    type integer,
    ean varchar(20),
    quantidade numeric,
    reason varchar(100),
    date varchar(30)
);

CREATE TABLE view_mad_pedvenda (nropedvenda numeric, pedidoid varchar(50), dtainclusao timestamp);

-- Produtos do ERP: estoque e preco que a consistencia confere
CREATE TABLE erp_produto (numitem varchar(20) PRIMARY KEY, estoque numeric, preco numeric);

CREATE SEQUENCE erp_pedvendabrinde_seq START 900000;

-- Consistencia do pedido: dados do pedido, e estoque e preco de cada item (p_estoque/p_preco 'N' desligam a conferencia)
CREATE PROCEDURE prcp_consistencia(p_idforcavenda varchar, p_estoque varchar, p_preco varchar) LANGUAGE plpgsql AS $$
BEGIN
    UPDATE prct_orders o SET
        planopagamentook = CASE WHEN o.codplpag IS NULL THEN 'N' ELSE 'S' END,
        cobrancaok = CASE WHEN o.codcob IS NULL THEN 'N' ELSE 'S' END,
        rcaok = CASE WHEN o.codusur IS NULL THEN 'N' ELSE 'S' END,
        filialok = CASE WHEN o.codfilial IS NULL THEN 'N' ELSE 'S' END,
        status = 'S'
    WHERE o.idforcavenda = p_idforcavenda;

    UPDATE prct_ordersitem i SET
        qtestoquedisp = coalesce((SELECT p.estoque FROM erp_produto p WHERE p.numitem = i.numitem), 0),
        status = 'S',
        data_processamento = LOCALTIMESTAMP
    WHERE i.idforcavenda = p_idforcavenda;

    UPDATE prct_ordersitem i SET
        estoqueok = CASE WHEN p_estoque = 'N' OR i.qtestoquedisp >= i.qtvendida THEN 'S' ELSE 'N' END,
        precook = CASE WHEN p_preco = 'N' OR i.pvenda >= (SELECT p.preco FROM erp_produto p WHERE p.numitem = i.numitem) THEN 'S' ELSE 'N' END
    WHERE i.idforcavenda = p_idforcavenda;
END $$;

-- Pedido de brinde da venda: grava o numero do pedido de brinde no pedido de origem
CREATE PROCEDURE prcp_criapedidobrinde(p_nropedvenda numeric) LANGUAGE sql AS $$
    UPDATE prct_orders o SET nro_pedvendabrinde = nextval('erp_pedvendabrinde_seq')
    FROM view_mad_pedvenda v
    WHERE v.nropedvenda = p_nropedvenda AND o.idforcavenda = v.pedidoid;
$$;

-- Como no Oracle, as procedures so rodam para quem recebe EXECUTE
REVOKE EXECUTE ON ALL PROCEDURES IN SCHEMA public FROM PUBLIC;
