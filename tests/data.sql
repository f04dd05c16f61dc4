-- Test data: a PHARM.RECIPE table with two rows and four RECIPE templates, each in force in its
-- own year. 2026: Kind Int 8 bits at 0, Number Long 24 bits at 8, Series String 16 bits at 32.
-- 2025: a length of 12. 2024: a lexem (Note) that gives no value. 2023: an Int field of 40 bits.
create table if not exists pharm.recipe
(
  recipeid int primary key,
  kind int,
  number bigint,
  series varchar(20),
  note varchar(100)
);

delete from pharm.additional_barcode_attribute;
delete from pharm.barcode_template_attribute;
delete from pharm.barcode_template;
delete from vclib.entities;
delete from pharm.recipe;

insert into pharm.recipe values (1, 13, 300, 'Ab', null), (2, 5, 70000, 'Вг', null);

insert into vclib.entities values ('00000000-0000-0000-0000-000000000001', 'RECIPE');

insert into pharm.barcode_template values
  ('10000000-0000-0000-0000-000000002026', '00000000-0000-0000-0000-000000000001', '2026-01-01', '2026-12-31', 48, 1),
  ('10000000-0000-0000-0000-000000002025', '00000000-0000-0000-0000-000000000001', '2025-01-01', '2025-12-31', 12, 2),
  ('10000000-0000-0000-0000-000000002024', '00000000-0000-0000-0000-000000000001', '2024-01-01', '2024-12-31', 8, 3),
  ('10000000-0000-0000-0000-000000002023', '00000000-0000-0000-0000-000000000001', '2023-01-01', '2023-12-31', 40, 4);

insert into pharm.barcode_template_attribute
  (barcodetemplateattributeid, barcodetemplateid, lexempathlink, description, valuetype, "order", size, name, position)
values
  ('20000000-0000-0000-0000-000000000003', '10000000-0000-0000-0000-000000002026', 'Series', 'Серия', 3, 3, 16, 'Серия', 32),
  ('20000000-0000-0000-0000-000000000001', '10000000-0000-0000-0000-000000002026', 'Kind', 'Вид', 1, 1, 8, 'Вид', 0),
  ('20000000-0000-0000-0000-000000000002', '10000000-0000-0000-0000-000000002026', 'Number', 'Номер', 2, 2, 24, null, 8),
  ('20000000-0000-0000-0000-000000000004', '10000000-0000-0000-0000-000000002025', 'Kind', 'Вид', 1, 1, 12, null, 0),
  ('20000000-0000-0000-0000-000000000005', '10000000-0000-0000-0000-000000002024', 'Note', 'Примечание', 1, 1, 8, null, 0),
  ('20000000-0000-0000-0000-000000000006', '10000000-0000-0000-0000-000000002023', 'Kind', 'Вид', 1, 1, 40, null, 0);
