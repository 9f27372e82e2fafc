-- Linhas do ERP para o exemplo do README: produtos, o pedido TDX-1001 faturado, um cliente alterado e uma devolucao
INSERT INTO erp_produto VALUES ('1001', 100, 11.0), ('1002', 50, 29.0), ('2001', 20, 0);

INSERT INTO prcv_orders VALUES ('Mercado Exemplo', 'GRP1', 3, 2, '12345678000190', 'Rua A, 10', '01001000', '3550308', 'SP',
    'TDX-1001', 880001, 1, 1, '2026-12-10 09:30:00', 'F', '2026-12-10 15:00:00', NULL, '2026-12-10 15:00:00', 30, 7, 15, 'VENDA', 1, 2);
INSERT INTO prcv_ordersitem VALUES
    ('TDX-1001', 880001, '1001', '7891000100103', 10, 10, 0, 12.5, 12.0, 120.0, '2026-12-10 15:00:00', 'P1001'),
    ('TDX-1001', 880001, '1002', '7891000100202', 4, 4, 0, 30.0, 29.9, 119.6, '2026-12-10 15:00:00', 'P1002');
INSERT INTO prcv_ordersitembrinde VALUES ('TDX-1001', 880001, '2001', '7891000200209', 1, 1, 'P2001', '2026-12-10 15:00:00');
INSERT INTO view_mad_pedvenda VALUES (880001, 'TDX-1001', LOCALTIMESTAMP);

INSERT INTO prcv_cliente VALUES (501, 'Mercado Exemplo', 'GRP1', 3, 2, '12345678000190', 'Rua A, 10', '01001000', 3550308, 'SP',
    LOCALTIMESTAMP - interval '30 days', LOCALTIMESTAMP);

INSERT INTO prcv_devolucoes VALUES (55001, 'TDX-1001', 880001, 1, '2026-12-10 16:00:00');
INSERT INTO prcv_devolucoesitem VALUES (55001, 'TDX-1001', 880001, 990001, 'P1002', 1, '7891000100202', 1, 'Avaria', '2026-12-10 16:00:00');
