-- Local database of the plug-in: every table and column that src/localDatabase.cs names, in the
-- order that its "select *" and positional reads expect. SMKCOM's database creates
-- Data/socrates.db from this file when it is missing.
create table login_info (student_id text, student_name text, student_age text, student_gender text, student_postal_code text, student_picture text, instructor_id text, instructor_name text, instructor_picture text, session_time text, free_exercise_state text, lecture_exercise_state text, alcohol_test_state text, auto_mode text, scheduled_lectureID text, scheduled_unitID text);
create table login_info_data (student_fingerprint text, alumn_bio text, alumn_cpf text, alumn_cip text, alumn_email text, instructor_fingerprint text, instructor_bio text, instructor_cpf text, instructor_cip text);
create table login_info_lectures (lecture_id integer, lecture_state text, lecture_calification text, lecture_score text, lecture_scoremax text, lecture_stars text, lecture_objectivesmax text, lecture_objectives text, hide_results text);
create table login_info_units (lecture_id integer, unit_id integer, unit_state text, unit_calification text, unit_score text, unit_scoremax text, unit_stars text, unit_objectivesmax text, unit_objectives text);
create table login_info_sessions (student_id text, session_id integer);
create table cursos (id integer primary key, nombre text, descripcion text);
create table cursos_alumnos (idAlumno integer, idCurso integer, primary key (idAlumno, idCurso));
create table ejercicios (id integer primary key, idCurso integer, nombre text, descripcion text, tipo integer, calificacion integer, tm_file text, tm_file_hash text, eficiencia_points text, seguridad_points text, pf_type text);
create table ejerciciosConfig (idEjercicio integer, name text, value text);
create table ejerciciosInfractions (idEjercicio integer, id_infraction text, points text);
create table free_practice (name text, value text);
create table current_session_vars (name text, value text);
create table settings (name text, value text);
create table pf_types (id_ejercicio text, id_session integer, pf_type text);
create table vehicles (vehicle text, speed_max text, rpm_max text, rpm_green text, rpm_yellow text, rpm_red text);
create table sessions (session_id integer, status integer, xml_begin text, soap_begin text, xml_end text, soap_end text, alumn_bio text, alumn_cpf text, instructor_bio text, instructor_cpf text, fecha text, serial_number text);
create table sessionsSocrates (session_id integer, session_idPrincipal integer, status integer, xml_begin text, soap_begin text, xml_end text, soap_end text, alumn_bio text, alumn_cpf text, instructor_bio text, instructor_cpf text, fecha text, serial_number text);
