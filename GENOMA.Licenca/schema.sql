-- Tabelas do banco do ERP usadas pelo módulo de licença (PostgreSQL).
CREATE TABLE IF NOT EXISTS configuracoes (
    id integer PRIMARY KEY DEFAULT 1 CHECK (id = 1),
    licenca text,
    pessoa_cloud boolean NOT NULL DEFAULT false
);

INSERT INTO configuracoes (id) VALUES (1) ON CONFLICT DO NOTHING;
